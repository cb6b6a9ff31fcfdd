/*
 * Base for HTTP methods built on HttpWebRequest. It holds the URL, the method name and the request
 * headers. BuildRequest creates a fresh request from an HttpClient's settings for each attempt.
 * Subclasses implement ExecuteMethod, call BuildRequest, send the request and store Response. The
 * readers return null, BadRequest or a text id when no response is stored. Headers are added
 * before ExecuteMethod, the response is read after it, and ReleaseConnection then closes the
 * response.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using com.garsato.fms.ticket.ticketinternal;
    using log4net;
    using System;
    using System.Collections;
    using System.IO;
    using System.Net;
    using System.Text;

    public abstract class HttpMethodBase
    {
        private string method;
        private string url;
        private HttpWebRequest request;
        private HttpWebResponse response;
        /// <summary>
        /// Keyed by header name with the default case-sensitive Hashtable comparison. Hashtable.Add
        /// throws ArgumentException when a name is added twice.
        /// </summary>
        private System.Collections.Hashtable headers = new System.Collections.Hashtable();

        public HttpMethodBase(string url)
        {
            this.Url = url;
        }

        public int BuildRequest(HttpClient client)
        {
            Uri uri = null;
            try
            {
                // A malformed URL is logged and the UriFormatException rethrown. A null Url throws
                // ArgumentNullException, which this catch does not handle.
                uri = new Uri(this.Url);
            }
            catch (UriFormatException exception)
            {
                Console.WriteLine("bad URI: " + this.Url);
                throw exception;
            }
            
            this.request = (HttpWebRequest)WebRequest.Create(uri);
            this.request.Timeout = client.TimeoutMS;
            this.request.ReadWriteTimeout = client.ReadWriteTimeoutMS;
            this.request.Proxy = client.Proxy;
            this.request.UserAgent = FSCNetClientProxyInfo.GetUserAgent();
            this.request.Method = this.Method;
            // Without write buffering, HttpWebRequest requires ContentLength to be set before a
            // request body is written.
            this.request.AllowWriteStreamBuffering = false;

            // Header names that match the user-agent, timeout or method constants, without regard
            // to case, set those request properties and are not sent. A timeout value that is not
            // a number throws FormatException. Hashtable order is not defined, so the order in
            // which headers are applied can vary. HttpWebRequest rejects restricted headers in
            // Headers.Add with ArgumentException.
            foreach (DictionaryEntry entry in this.Headers)
            {
                Header header = (Header)entry.Value;
                if (this.Match(FSCConstants.HTTP_REQ_USER_AGENT, header.Name))
                {
                    this.request.UserAgent = header.Value;
                }
                else if (this.Match(FSCConstants.HTTP_REQ_TIMEOUT, header.Name))
                {
                    this.request.Timeout = int.Parse(header.Value);
                }
                else if (this.Match(FSCConstants.HTTP_REQ_METHOD, header.Name))
                {
                    this.request.Method = header.Value;
                }
                else if (header.Value != null)
                {
                    this.request.Headers.Add(header.Name, header.Value);
                }
                else
                {
                    // The one-argument Add takes a "name:value" line; a null value is sent empty.
                    this.request.Headers.Add(header.Name + ":");
                }
            }
            // Always returns 0; failures are reported by exceptions.
            return 0;
        }

        /// <summary>
        /// Copies the stream into memory in 2048-byte chunks until Read returns 0.
        /// </summary>
        private byte[] StreamToBytes(Stream s)
        {
            MemoryStream stream = new MemoryStream();
            byte[] buffer = new byte[2048];
            int count = 0;
            while ((count = s.Read(buffer, 0, 2048)) > 0)
            {
                stream.Write(buffer, 0, count);
            }
            return stream.ToArray();
        }

        public abstract int ExecuteMethod(HttpClient client);
        public void AddRequestHeader(Header h)
        {
            this.headers.Add(h.Name, h);
        }

        public void AddRequestHeader(string param, string val)
        {
            Header h = new Header(param, val);
            this.AddRequestHeader(h);
        }

        /// <summary>
        /// Closes only the response; the request object stays in place until the next BuildRequest.
        /// </summary>
        public void ReleaseConnection()
        {
            if (this.response != null)
            {
                this.response.Close();
            }
        }

        public int GetStatusCode()
        {
            if (this.response != null)
            {
                return (int)this.response.StatusCode;
            }
            // Without a response, this reports 400.
            return (int) HttpStatusCode.BadRequest;
        }

        public Header GetResponseHeader(string headerName)
        {
            if (this.response == null)
            {
                return null;
            }
            string headerValue = this.response.Headers[headerName];
            if (headerValue == null)
            {
                return null;
            }
            // A new Header built from the response value; null when the response lacks that
            // header.
            return new Header(headerName, headerValue);
        }

        public string GetResponseCharSet()
        {
            if (this.response == null)
            {
                return null;
            }
            return this.response.CharacterSet;
        }

        public byte[] GetResponseBody()
        {
            if (this.response == null)
            {
                return null;
            }
            return this.StreamToBytes(this.response.GetResponseStream());
        }

        public string GetResponseBodyAsString()
        {
            if (this.response == null)
            {
                return null;
            }
            byte[] bytes = this.GetResponseBody();
            // Decodes as ASCII regardless of GetResponseCharSet, so any byte above 127 becomes
            // '?'.
            return new ASCIIEncoding().GetString(bytes, 0, bytes.Length);
        }

        public Stream GetResponseBodyAsStream()
        {
            if (this.response == null)
            {
                return null;
            }
            // Returns the live response stream for the caller to read.
            return this.response.GetResponseStream();
        }

        public string GetStatusText()
        {
            if (this.response != null)
            {
                return this.response.StatusDescription;
            }
            // Without a response, this returns a text id instead of a status description.
            return FSCConstants.TEXTID_ERROR_NO_STATUS;
        }
        public static LocaleMessage Localizer
        {
            get
            {
                return HttpConstants.Localizer;
            }
        }
    
        public string Method
        {
            get
            {
                return this.method;
            }
            set
            {
                this.method = value;
            }
        }

        public Hashtable Headers
        {
            get
            {
                return this.headers;
            }
            set
            {
                this.headers = value;
            }
        }

        public string Url
        {
            get
            {
                return this.url;
            }
            set
            {
                this.url = value;
            }
        }

        public HttpWebRequest Request
        {
            get
            {
                return this.request;
            }
            set
            {
                this.request = value;
            }
        }

        public HttpWebResponse Response
        {
            get
            {
                return this.response;
            }
            set
            {
                this.response = value;
            }
        }

        /// <summary>
        /// Compares case-insensitively by lowercasing both strings; a null argument throws
        /// NullReferenceException.
        /// </summary>
        protected bool Match(string s1, string s2)
        {
            return s1.ToLower().Equals(s2.ToLower());
        }
    }
}
