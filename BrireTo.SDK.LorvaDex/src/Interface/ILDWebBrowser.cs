/*
 * Declares a browser host that runs a script with an optional condition string and a timeout that
 * defaults to ten seconds, and can reload its page.
 */
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ILDWebBrowser
    {
        Task ExecuteScriptWhenReady(string script, string condition = "", int timeoutSeconds = 10);

        void ReloadPage();
    }
}
