/*
 * Wraps HttpWebRequest and HttpWebResponse behind the IHttpWebRequest interfaces and builds
 * preconfigured requests for a firmware web service. A DdsBase subclass supplies a default Uri and
 * an app-settings key. CreateWebRequest resolves the final address through CreateServerUrl and
 * asks the injected factory for a wrapped request. It then sets credentials, the method, a JSON
 * content type, the user agent, language and key headers, and a 20-second timeout.
 * FirmwareXmlServer holds a mutable ServerUrl that SetUrlParam can extend with a query string
 * before a request is built.
 */
using System;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using log4net;
using System.Configuration;
using System.Diagnostics;
using System.Xml.Serialization;
using System.IO;
using SpeakerInformationManager.Interfaces;

namespace SpeakerInformationManager.Concretes
{
    /// <summary>
    /// Each overload calls WebRequest.Create and casts the result to HttpWebRequest, so a URI whose
    /// scheme yields another WebRequest type, such as file, throws InvalidCastException.
    /// </summary>
    class HttpWebRequestFactory : IHttpWebRequestFactory
    {
        public IHttpWebRequest Create(string uri)
        {
            return new WrapHttpWebRequest((HttpWebRequest)WebRequest.Create(uri));
        }

        public IHttpWebRequest Create(Uri uri)
        {
            return new WrapHttpWebRequest((HttpWebRequest)WebRequest.Create(uri));
        }
    }

    /// <summary>
    /// Forwards every property and call to the wrapped HttpWebRequest. Only GetResponse adds
    /// behavior: it wraps the result in WrapHttpWebResponse.
    /// </summary>
    class WrapHttpWebRequest : IHttpWebRequest
    {
        private readonly HttpWebRequest _request;

        public WrapHttpWebRequest(HttpWebRequest request)
        {
            _request = request;
            // Replaces whatever headers the request already had with an empty collection, so the
            // headers added later in CreateWebRequest are the only ones sent.
            _request.Headers = new WebHeaderCollection();
        }

        public string Method
        {
            get
            {
                return _request.Method;
            }
            set
            {
                _request.Method = value;
            }
        }

        public string ContentType
        {
            get
            {
                return _request.ContentType;
            }
            set
            {
                _request.ContentType = value;
            }
        }

        public long ContentLength
        {
            get
            {
                return _request.ContentLength;
            }
            set
            {
                _request.ContentLength = value;
            }
        }

        public string UserAgent
        {
            get
            {
                return _request.UserAgent;
            }
            set
            {
                _request.UserAgent = value;
            }
        }

        public System.Net.ICredentials Credentials
        {
            get
            {
                return _request.Credentials;
            }
            set
            {
                _request.Credentials = value;
            }
        }

        public WebHeaderCollection Headers
        {
            get
            {
                return _request.Headers;
            }
            set
            {
                _request.Headers = value;
            }
        }

        /// <summary>
        /// HttpWebRequest.GetResponse blocks until a reply arrives and throws WebException on
        /// connection failures and error status codes; Profiler.SendUpProfiling catches that type.
        /// </summary>
        public IHttpWebResponse GetResponse()
        {
            return new WrapHttpWebResponse((HttpWebResponse)_request.GetResponse());
        }

        public Stream GetRequestStream()
        {
            return _request.GetRequestStream();
        }

        public bool AllowAutoRedirect
        {
            get
            {
                return _request.AllowAutoRedirect;
            }
            set
            {
                _request.AllowAutoRedirect = value;
            }
        }

        /// <summary>
        /// Read-only here; CreateWebRequest changes Expect100Continue on the returned ServicePoint
        /// instead.
        /// </summary>
        public ServicePoint ServicePoint
        {
            get
            {
                return _request.ServicePoint;
            }
        }

        public int Timeout
        {
            get
            {
                return _request.Timeout;
            }
            set
            {
                _request.Timeout = value;
            }
        }

        public int ReadWriteTimeout
        {
            get
            {
                return _request.ReadWriteTimeout;
            }
            set
            {
                _request.ReadWriteTimeout = value;
            }
        }

        public Uri RequestUri
        {
            get
            {
                return this._request.RequestUri;
            }
        }
    }

    /// <summary>
    /// Owns the WebResponse and closes it on Dispose. After disposal the field is null, so the
    /// other members must not be used.
    /// </summary>
    class WrapHttpWebResponse : IHttpWebResponse, IDisposable
    {
        private WebResponse _response;

        public WrapHttpWebResponse(WebResponse response)
        {
            _response = response;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if(disposing)
            {
                // Because the field is cleared after the first Dispose, the null check makes
                // repeated Dispose calls do nothing.
                if(_response != null)
                {
                    ((IDisposable)_response).Dispose();
                    _response = null;
                }
            }
        }

        public Stream GetResponseStream()
        {
            return _response.GetResponseStream();
        }

        /// <summary>
        /// Returns the unwrapped WebResponse, giving access to members the interface does not
        /// forward; it is null after Dispose.
        /// </summary>
        public WebResponse GetBaseResponse()
        {
            return _response;
        }

        public long ContentLength
        {
            get
            {
                return _response.ContentLength;
            }
        }
    }

    #region DDS Base

    /// <summary>
    /// Base for request builders aimed at the firmware service. Each subclass supplies its default
    /// Uri and the app-settings key that can override it.
    /// </summary>
    public abstract class DdsBase
    {
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// App-settings key whose value replaces the scheme and host for every subclass, except
        /// when the subclass's own override key is set.
        /// </summary>
        private const string DDSBaseOverride = "DDSBase";
        private const string DefaultLocation = "firmwareservice";
        /// <summary>
        /// Values passed as supportUrlType; each becomes the first host label of the support
        /// address.
        /// </summary>
        public const string Support = "Support";
        public const string Terms = "Terms";
        public const string RightNow = "RightNow";

        private readonly string _shortVersion;
        private readonly string _svnRevision;
        private readonly Version _osVersion;
        private readonly string _appName;
        private readonly IHttpWebRequestFactory _requestFactory;

        protected DdsBase(IHttpWebRequestFactory factory)
        {
            // The version data comes from the file-version resource of the executing assembly.
            FileVersionInfo fv = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            _shortVersion = fv.ProductVersion.Substring(0, fv.ProductVersion.LastIndexOf('.'));
            // ProductPrivatePart is the fourth version number, formatted invariantly; for example,
            // 456.
            _svnRevision = fv.ProductPrivatePart.ToString(CultureInfo.InvariantCulture);
            _osVersion = Environment.OSVersion.Version;
            // Spaces are escaped so the name fits in the user agent; for example, "My App" becomes
            // "My%20App".
            _appName = fv.ProductName.Replace(" ", "%20");
            _requestFactory = factory;
        }

        /// <summary>
        /// The type becomes the first host label, and the current thread's culture name, such as
        /// en-US, becomes the path.
        /// </summary>
        public string GetSupportUrl(string supportUrlType)
        {
            return string.Format("http://{0}.{1}.example/{2}", supportUrlType, DefaultLocation, Thread.CurrentThread.CurrentCulture);
        }

        /// <summary>
        /// Same address, with the model added as an unescaped "model" query parameter.
        /// </summary>
        public string GetSupportUrl(string supportUrlType, string speakerModel)
        {
            return string.Format("http://{0}.{1}.example/{2}?model={3}", supportUrlType, DefaultLocation, Thread.CurrentThread.CurrentCulture, speakerModel);
        }

        public abstract IHttpWebRequest GetHttpWebRequest();
        public abstract IHttpWebRequest GetHttpWebRequest(Uri customOverrideUrl);

        /// <summary>
        /// The Uri is chosen in order of priority. The overrideKey app setting, parsed as a Uri,
        /// replaces input entirely. CreateServerUrl then applies the override or DDSBase settings.
        /// ddsKey is sent as X-DDS-Key even when it is empty, and the default method is POST.
        /// </summary>
        protected IHttpWebRequest CreateWebRequest(Uri input, string overrideKey, string ddsKey = "", string method = "POST")
        {
            string username, password;
            var request = _requestFactory.Create(CreateServerUrl(ConfigurationManager.AppSettings[overrideKey] != null
                ? new Uri(ConfigurationManager.AppSettings[overrideKey])
                : input, overrideKey, out username, out password));

            // Credentials are attached only when the chosen Uri carried user info, which
            // CreateServerUrl splits into these two values.
            if(!string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password))
            {
                request.Credentials = new NetworkCredential(username, password);
            }

            request.Method = method;
            request.ContentType = "application/json; charset=utf-8";
            // Produces, for example, "My%20App/2.1.3/456 Windows/10.0.19041.0".
            request.UserAgent = string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2} Windows/{3}", _appName, _shortVersion, _svnRevision, _osVersion);
            // Headers.Add(string) takes a single "name: value" string; the language sent is the
            // current thread's culture name, such as fr-FR.
            request.Headers.Add(string.Format(CultureInfo.InvariantCulture, "accept-language: {0}", Thread.CurrentThread.CurrentCulture));
            request.Headers.Add(string.Format(CultureInfo.InvariantCulture, "X-DDS-Key: {0}", ddsKey));
            // Turns off the Expect: 100-continue handshake, so a POST body is sent without waiting
            // for the server's interim reply.
            request.ServicePoint.Expect100Continue = false;
            // Timeout is in milliseconds, so it gives 20 seconds to obtain the response or the
            // request stream.
            request.Timeout = 20000;
            return request;
        }

        /// <summary>
        /// Works out the authority in this order: the overrideKey setting, then the DDSBase setting
        /// (which may carry its own scheme), then the input's own authority. Path and query always
        /// come from input.
        /// </summary>
        private Uri CreateServerUrl(Uri input, string overrideKey, out string username, out string password)
        {
            string authority = input.Authority;
            string scheme = input.Scheme;
            
            var overrideSetting = ConfigurationManager.AppSettings[overrideKey];
            if (string.IsNullOrEmpty(overrideSetting))
            {
                string ddsBaseOverride = ConfigurationManager.AppSettings[DDSBaseOverride];
                if (!string.IsNullOrEmpty(ddsBaseOverride))
                {
                    var pos = ddsBaseOverride.IndexOf("://", StringComparison.Ordinal);
                    if (pos == 4 || pos == 5)
                    {
                        scheme = ddsBaseOverride.Substring(0, pos);
                        authority = ddsBaseOverride.Substring(pos + 3);
                    }
                    else
                    {
                        authority = ddsBaseOverride;
                    }
                }
            }
            else
            {
                authority = overrideSetting;
            }

            // User info of the form "user:pass" is split at the colon into username and password.
            // Empty user info gives two empty strings, so CreateWebRequest sets no credentials.
            var userInfo = input.UserInfo;
            username = string.IsNullOrEmpty(userInfo) ? "" : userInfo.Split(':')[0];
            password = string.IsNullOrEmpty(userInfo) ? "" : userInfo.Split(':')[1];

            String url = overrideSetting;
            if( !authority.Contains("http://") )
            {
                url = string.Format(CultureInfo.InvariantCulture, "{0}://{1}{2}", scheme, authority, input.PathAndQuery);
            }
            else
            {
                url = overrideSetting;
            }

            _log.InfoFormat("DDSBase::CreateServerURL:: URL for key [{0}][{1}] - {2}", overrideKey, overrideSetting != null ? "Overridden" : "Not Overridden", url);
            
            return new Uri(url);
        }
    }

    #endregion

    /// <summary>
    /// Builds requests for the firmware XML endpoint, using DDSFwXmlOverride as its override key.
    /// </summary>
    class FirmwareXmlServer : DdsBase
    {
        private const string OverrideKey = "DDSFwXmlOverride";

        /// <summary>
        /// Internal and mutable, so SetUrlParam can rewrite it on this instance only.
        /// </summary>
        internal Uri ServerUrl = new Uri("http://dds.firmwareservice.example/sparkle/getFirmwareXML.php");

        public FirmwareXmlServer(IHttpWebRequestFactory factory) : base(factory)
        {

        }

        /// <summary>
        /// Appends the argument as a query string to the current AbsoluteUri; for example, "a=1"
        /// makes the path end in getFirmwareXML.php?a=1. A null or empty argument leaves ServerUrl
        /// unchanged.
        /// </summary>
        public void SetUrlParam(string newServerUrl)
        {
            if (string.IsNullOrEmpty(newServerUrl)) {
                return;
            }

            string originalParameters = ServerUrl.AbsoluteUri;
            ServerUrl = new Uri(string.Format("{0}?{1}", originalParameters, newServerUrl));
        }

        public override IHttpWebRequest GetHttpWebRequest()
        {
            return CreateWebRequest(ServerUrl, OverrideKey);
        }

        /// <summary>
        /// A null custom Uri falls back to ServerUrl. A custom Uri still passes through the
        /// DDSFwXmlOverride and DDSBase settings.
        /// </summary>
        public override IHttpWebRequest GetHttpWebRequest(Uri customOverrideUrl)
        {
            if (customOverrideUrl == null) {
                return GetHttpWebRequest();
            }

            return CreateWebRequest(customOverrideUrl, OverrideKey);
        }
    }
}
