/*
 * Hands out disposable HTTP clients that expose only GetAsync, each to be disposed by its caller.
 */
using System.Net.Http;

namespace DeviceLibrary.Win.Tools
{
    internal interface IHttpClientFactory
    {
        IHttpClient GetHttpClient();
    }

    internal interface IHttpClient : System.IDisposable
    {
        System.Threading.Tasks.Task<HttpResponseMessage> GetAsync(string requestUri);
    }
}
