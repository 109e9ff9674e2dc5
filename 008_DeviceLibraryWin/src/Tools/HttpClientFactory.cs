namespace DeviceLibrary.Win.Tools
{
    class HttpClientFactory : IHttpClientFactory
    {
        /// <summary>
        /// Returns an instance of the Http client
        /// </summary>
        /// <returns></returns>
        public IHttpClient GetHttpClient()
        {
            // Every call returns a new wrapper with its own HttpClient, so the caller owns it and
            // must dispose it.
            return new HttpClientWrapper();
        }
    }
}
