using System.Net.Http;
using System.Threading.Tasks;

namespace DeviceLibrary.Win.Tools
{
    class HttpClientWrapper : IHttpClient
    {
        private readonly HttpClient _client;

        /// <summary>
        /// Internal mechanism to prevent users from create instance of Http client, need to go through factory
        /// </summary>
        internal HttpClientWrapper ()
        {
            // The wrapper owns this client; it lives until Dispose is called on the wrapper.
            _client = new HttpClient();
        }

        /// <summary>
        /// Make a GET call to remote api.
        /// </summary>
        /// <param name="requestUri"> request uri.</param>
        /// <returns> status code, response string or response error</returns>
        public Task<HttpResponseMessage> GetAsync(string requestUri)
        {
            return _client.GetAsync(requestUri);
        }

        /// <summary>
        /// Dispose of http client
        /// </summary>
        public void Dispose()
        {
            // Disposing the wrapper disposes the inner HttpClient, after which GetAsync can no
            // longer be used.
            _client.Dispose();
        }
    }
}
