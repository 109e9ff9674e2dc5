/*
 * Sends one plain-text HTTP/1.1 GET over a raw TcpClient and returns the whole response as a
 * string, plus two static helpers that split such a response into header and body or pull out its
 * status code and message. The constructor fixes host and port and seeds the header dictionary,
 * AddHeader adds or replaces entries, and Get writes request line, headers, blank line and
 * optional body in one write.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using Logger.Core;


namespace RenviNix.Utils
{
    class HttpSocket
    {
        private readonly Logger.Core.ILog _log = LogManager.GetLogger(
            System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType
            );

        private Uri mUri;
        private Dictionary<string, string> mHeaders;

        public HttpSocket(string url)
        {
            if (url.IndexOf("http://") != 0)
            {
                url = "http://" + url;
            }

            mUri = new Uri(url);

            // Initialise headers
            mHeaders = new Dictionary<string, string>();
            mHeaders["Host"] = mUri.Host;
            // Connection: close makes the server end the connection after replying, which is what
            // lets ReadToEnd in Get return.
            mHeaders["Connection"] = "close";
            mHeaders["User-Agent"] = "Zeppelin Setup";
        }

        public void AddHeader(string field, string value)
        {
            mHeaders[field] = value;
        }

        public string Get(string objAction, string data)
        {
            TcpClient oSocket;
            // Headers go out in dictionary enumeration order; data follows the blank line as
            // given, with no Content-Length added here.
            string request = "GET " + objAction + " HTTP/1.1\r\n";
            
            // Add the headers
            foreach (KeyValuePair<string, string> kvpHeaders in mHeaders)
            {
                request += kvpHeaders.Key + ": " + kvpHeaders.Value + "\r\n";
            }
            
            // Add another eol
            request += "\r\n";
            
            // Add the data aswell, if there is any
            if (!String.IsNullOrEmpty(data))
            {
                request += data;
            }

            // actually open the socket
            try
            {
                _log.InfoFormat("Opening tcp socket to {0}:{1} with '{2}'", mUri.Host, mUri.Port, request);
                oSocket = new TcpClient(mUri.Host, mUri.Port);
            }
            catch (Exception e)
            {
                _log.ErrorFormat("Get:: Failed to connect to the server");
                _log.ErrorFormat("Get:: ex - {0}", e.Message);
                // The bare throw rethrows the original exception, stack included, after logging.
                throw;
            }

            NetworkStream oStream = oSocket.GetStream();
            StreamReader sr = new StreamReader(oStream);
            StreamWriter sw = new StreamWriter(oStream);
            string response = "";

            try
            {
                // Send the request  
                sw.Write(request);
                sw.Flush();

                // And read the response
                response = sr.ReadToEnd();
                _log.InfoFormat("response:{0}", response);
            }
            catch
            {
                _log.Error("Exception reading from Server");
                throw;
            }

            // Then close the connection
            sr.Close();
            sw.Close();
            oStream.Close();
            oSocket.Close();

            return response;
        }

        // Parses the response into its separate parts
        // Returns the body of the response
        public static void ParseResponse(string response, out string header, out string body)
        {
            // First split the message from the header
            int endOfHeader = response.IndexOf("\r\n\r\n");
            // The header is everything before the first blank line; the body starts four
            // characters later, past the CRLF CRLF.
            header = response.Substring(0, endOfHeader);

            body = response.Substring(endOfHeader + 4);
        }

        /// <summary>
        /// Tracing "HTTP/1.1 200 OK\r\n": start is 0 + 9 = 9, the next space is at 12, so code is
        /// "200", and msg runs to the first CRLF, giving "OK".
        /// </summary>
        public static void GetHttpStatus(string response, out string code, out string msg)
        {
            // Find out where the code is
            int start = response.IndexOf("HTTP/1.");
            start += "HTTP/1.1 ".Length;  // 9 Characters

            int end = response.IndexOf(" ", start);

            code = response.Substring(start, end - start);

            start = end + 1;
            end = response.IndexOf("\r\n", start);

            msg = response.Substring(start, end - start);
        }
    }
}
