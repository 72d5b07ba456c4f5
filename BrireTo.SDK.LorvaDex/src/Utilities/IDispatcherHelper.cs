using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Runs work on the host's UI thread; the host hands it in.
    /// </summary>
    public interface IDispatcherHelper
    {
        Task<T> CheckBeginInvokeOnUi<T>(Func<T> func);
        void CheckBeginInvokeOnUi(Action action);
    }

    public interface IPDFBridge
    {
    }

    /// <summary>
    /// Shows a saved PDF; the host hands it in.
    /// </summary>
    public interface IOpenPDF
    {
        void OpenPDF(string path);
    }
}
