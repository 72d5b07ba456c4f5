/*
 * Communication contract for the meter model held in Model. It sends commands and gets parsed
 * JSON, a typed result in a success-flag tuple, or a raw response. It refreshes status once or
 * repeatedly as Rx observables, moves settings as JObjects and reads files block by block. Being a
 * ReactiveUI activatable object and IDisposable, the implementer must be disposed.
 */
using System;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Threading;
using CORE = BrireTo.SDK.LorvaDex.Core;
using METER = BrireTo.SDK.LorvaDex.Interface;
using MP = BrireTo.SDK.LorvaDex.Interface.IMetaProperties;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ICommAdapter : IActivatableReactiveObject, IActivatableViewModel, IDisposable
    {
        IMeterModel Model { get; set; }

        Task<CORE.JsonResponse> RefreshStatus(string func, CORE.StatusInfo type, CancellationToken token);
        /// <summary>
        /// Both Rx methods take the update interval and the IScheduler that runs the polling.
        /// </summary>
        IObservable<CORE.JsonResponse> StartStatusUpdateRx(string updateFunc, int interval, IScheduler scheduler);
        IObservable<CORE.JsonResponse> StartPanelUpdateRx(int interval, IScheduler scheduler);

        Task<(bool, T)> SendSpartanCommand<T>(string command, bool doPost = false);
        Task<CORE.JsonResponse> SendSpartanCommand(string command, bool doPost = false);
        Task<CORE.RawResponse> SendSpartanRawCommand(string command, bool doPost = false);

        // http interface
        int GetDownloadBlockSize();
        /// <summary>
        /// Reads blockSize bytes of the named file starting at offset; GetDownloadBlockSize
        /// supplies the size to request.
        /// </summary>
        Task<byte[]> GetDataBlock(string filename, int offset, int blockSize);

        Task<JObject> SetSettingsToMeter(JObject newSettings);
        Task<JObject> GetSettingsFromMeter();
        Task GetAllProperties();

        Task<string> GetNotes();
    }
}
