/*
 * Contract for building support links and preconfigured service requests; ddsKey defaults to an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace DdsBase.Portable
{
  public interface IDdsBase
  {
    string GetSupportUrl(string supportUrlType);

    string GetSupportUrl(string supportUrlType, IDictionary<string, string> data);

    HttpWebRequest CreateRequest(Uri url, string overrideKey, string ddsKey = "");
  }
}
