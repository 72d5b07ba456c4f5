/*
 * Sends login credentials as a JObject and gets a JsonResponse back, handles logout and checks for
 * a missing admin account. Logout is the only synchronous call.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IAuthentication
    {
        Task<JsonResponse> SendLoginCredentials(JObject userCred);
        JsonResponse Logout();
        Task<bool> MissingAdminAccount();
    }
}
