/*
 * Supplies an HttpMessageHandler for building HTTP clients.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IHttpClientFactory
    {
        HttpMessageHandler GetHttpClientHandler();
    }
}
