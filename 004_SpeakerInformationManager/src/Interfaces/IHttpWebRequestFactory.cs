/*
 * Interfaces over HttpWebRequest and HttpWebResponse, so requests are created through a
 * replaceable factory and configured through the same members the program uses. The response
 * interface is IDisposable, which lets callers close the response with a using block, as
 * Profiler.SendUpProfiling does.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.IO.Compression;

namespace SpeakerInformationManager.Interfaces
{
    public interface IHttpWebRequestFactory
    {
        IHttpWebRequest Create(string uri);
        IHttpWebRequest Create(Uri uri);
    }

    public interface IHttpWebRequest
    {
        string Method { get; set; }
        string ContentType { get; set; }
        long ContentLength { get; set; }
        string UserAgent { get; set; }
        ICredentials Credentials { get; set;}

        WebHeaderCollection Headers { get; set; }

        IHttpWebResponse GetResponse();
        System.IO.Stream GetRequestStream();

        bool AllowAutoRedirect { get; set; }
        ServicePoint ServicePoint { get; }
        int Timeout { get; set; }
        int ReadWriteTimeout { get; set; }

        Uri RequestUri { get; }
    }

    public interface IHttpWebResponse : IDisposable
    {
        Stream GetResponseStream();
        WebResponse GetBaseResponse();
        long ContentLength { get; }
    }

}
