/*
 * Refreshes status for a StatusInfo type, with an overload that also names the function to call.
 * The status is exposed as a JObject through StatusJson.
 */
using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IHasStatus
    {

        Task<JsonResponse> RefreshStatus(StatusInfo type);
        Task<JsonResponse> RefreshStatus(string func, StatusInfo type);
        JObject StatusJson { get; }

    }

}
