/*
 * Builds support page links and prepares JSON POST requests whose target address can be rewritten
 * from a configuration dictionary. CreateRequest takes either a full override URL stored under the
 * caller's key or the given URL. It passes that to CreateServerUrl, which may swap in the host and
 * scheme from the DDSBase entry through GetBaseUrl and turns the URL's user info into credentials.
 * It then sets the method, content type and headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Reflection;
using Logger.Core;

namespace DdsBase.Portable
{
  internal class DdsBase : IDdsBase
  {
    /// <summary>
    /// Configuration key whose value replaces the host, and optionally the scheme, of a URL that
    /// has no per-call override.
    /// </summary>
    private const string DdsBaseOverride = "DDSBase";
    private readonly IDictionary<string, string> _configuration;
    private readonly string _applicationName;
    private readonly Version _applicationVersion;
    private readonly Version _osVersion;
    private static readonly ILog Log = LogManager.GetLogger<DdsBase>();

    internal DdsBase(IDictionary<string, string> configuration, string applicationName, Version applicationVersion, Version osVersion)
    {
      // A null configuration becomes an empty dictionary, so the later ContainsKey lookups never
      // run on null.
      _configuration = configuration ?? new Dictionary<string, string>();
      _applicationName = applicationName;
      _applicationVersion = applicationVersion;
      _osVersion = osVersion;
    }
  
    string IDdsBase.GetSupportUrl(string supportUrlType)
    {
      // The last path segment is the current culture name, for example en-US.
      return string.Format("http://{0}.product.example/{1}",
        supportUrlType, CultureInfo.CurrentCulture);
    }

    string IDdsBase.GetSupportUrl(string supportUrlType, IDictionary<string, string> data)
    {
      StringBuilder builder =
        new StringBuilder(((IDdsBase)this).GetSupportUrl(supportUrlType));
      if (data == null || data.Count == 0)
      {
        return builder.ToString();
      }

      builder.Append('?');

      // Pairs with a null or empty key or value are dropped; the rest are appended unescaped, each
      // followed by an ampersand.
      foreach (KeyValuePair<string, string> pair in data.Where(pair => !string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value)))
      {
        builder.AppendFormat("{0}={1}&", pair.Key, pair.Value);
      }

      // Trailing ampersands go first, then the question mark if no pair survived: data {a=1,
      // b=empty} ends in ?a=1, data {b=empty} adds no query.
      string url = builder.ToString().TrimEnd('&').TrimEnd('?');
      Log.DebugFormat("SupportUrl - [{0}]", url);

      return url;
    }

    HttpWebRequest IDdsBase.CreateRequest(Uri url, string overrideKey, string ddsKey)
    {
      Uri input;
      bool overridden = false;
      // An entry under the caller's key replaces the whole URL, path included; a value that is not
      // an absolute URI makes the Uri constructor throw.
      if (_configuration.ContainsKey(overrideKey))
      {
        overridden = true;
        input = new Uri(_configuration[overrideKey]);
      }
      else
      {
        input = url;
      }

      ICredentials credentials;
      Uri serverUrl = CreateServerUrl(input, overridden, out credentials);
      HttpWebRequest request = WebRequest.CreateHttp(serverUrl);

      if (credentials != null)
      {
        request.Credentials = credentials;
      }

      Log.InfoFormat("CreateServerURL:: URL for key [{0}][{1}] - [{2}]", 
        overrideKey, 
        overridden ? "Overridden" : "Not Overridden", 
        serverUrl);

      request.Method = "POST";
      request.ContentType = "application/json; charset=utf-8";

      // User-Agent is a restricted header and must be set through the request's property, which
      // SetHeader finds.
      SetHeader(request, "User-Agent", GetUserAgent());

      request.Headers[HttpRequestHeader.AcceptLanguage] = CultureInfo.CurrentCulture.ToString();

      request.Headers["X-DDS-Key"] = ddsKey;

      return request;
    }

    private Uri CreateServerUrl(Uri input, bool overridden, out ICredentials credentials)
    {
      // An override URL keeps its own scheme, host, port and path; only its user info is turned
      // into credentials.
      if (overridden)
      {
        credentials = GetUserCredentials(input.UserInfo);
        return input;
      }

      string scheme = input.Scheme;

      string newScheme;
      string host = GetBaseUrl(input.Host, out newScheme);

      if (!string.IsNullOrEmpty(newScheme))
      {
        scheme = newScheme;
      }

      credentials = GetUserCredentials(input.UserInfo);

      string serverUrl = "";
      if (!host.Contains("http://"))
      {
        // Only the host and path-and-query are carried over, so the original port and fragment are
        // lost unless the DDSBase value holds a port.
        serverUrl = string.Format(CultureInfo.InvariantCulture, "{0}://{1}{2}",
     scheme, host, input.PathAndQuery);
      }
      else
      {
        serverUrl = string.Format(CultureInfo.InvariantCulture, "{0}{1}",
     serverUrl, input.PathAndQuery);
      }

      return new Uri(serverUrl);
    }

    private string GetUserAgent()
    {
      // The format is name/Major.Minor.Build/Revision Windows/osVersion with the name URI-escaped;
      // an unset version part appears as -1.
      string userAgent = string.Format("{0}/{1}/{2} Windows/{3}",
        Uri.EscapeUriString(_applicationName), GetApplicationVersion(), _applicationVersion.Revision, _osVersion);

      Log.DebugFormat("UserAgent - [{0}]", userAgent);

      return userAgent;
    }

    private string GetApplicationVersion()
    {
      StringBuilder verson = new StringBuilder();
      verson.Append(_applicationVersion.Major);
      verson.Append('.');
      verson.Append(_applicationVersion.Minor);
      verson.Append('.');
      verson.Append(_applicationVersion.Build);
      return verson.ToString();
    }

    public void SetHeader(HttpWebRequest request, string header, string value)
    {
      // Removing hyphens gives a property name, so User-Agent maps to UserAgent; a header with no
      // matching property goes into the Headers collection.
      var property = request.GetType().GetProperty(header.Replace("-", string.Empty));
      if (property != null)
        property.SetValue(request, value, null);
      else
        request.Headers[header] = value;
    }

    private ICredentials GetUserCredentials(string userInfo)
    {
      ICredentials credentials;
      // User info must have the user:password form; without a colon there are no credentials.
      if (string.IsNullOrEmpty(userInfo) || !userInfo.Contains(":"))
      {
        credentials = null;
      }
      else
      {
        string username = userInfo.Split(':')[0];
        credentials = new NetworkCredential(username, userInfo.Split(':')[1]);
      }

      return credentials;
    }

    private string GetBaseUrl(string defaultValue, out string scheme)
    {
      if (!_configuration.ContainsKey(DdsBaseOverride))
      {
        scheme = "";
        return defaultValue;
      }

      var clean = _configuration[DdsBaseOverride];
      int schemeEnd = clean.IndexOf("://", StringComparison.Ordinal);

      string result;

      if (schemeEnd == 4 || schemeEnd == 5)
      {
        scheme = clean.Substring(0, schemeEnd);
        result = clean.Substring(schemeEnd + 3);
      }
      else
      {
        scheme = "";
        result = clean;
      }

      return result;
    }
  }
}
