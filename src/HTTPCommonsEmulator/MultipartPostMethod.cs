/*
 * Builds and sends an HTTP POST whose body is multipart/form-data, then returns the server's
 * status as mapped by FSCConstants.MapNetHttpStatus. Callers queue body sections with AddPart or
 * AddParameter. ExecuteMethod then builds a fresh request, sets the content type with the shared
 * boundary and calls WriteParts. WriteParts adds every part's LengthOfData and the closing
 * boundary into Content-Length, then streams each part's SendData bytes in the order the parts
 * were added. Dropped connections and I/O failures get one retry with a new request, and an HTTP
 * error status is returned as a code rather than thrown. The parts list outlives each attempt, so
 * every part must be able to write itself more than once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    public class MultipartPostMethod : HttpMethodBase
    {
        /// <summary>
        /// Read and written only through the Parameters property; AddParameter does not store here
        /// but appends to parts.
        /// </summary>
        private Hashtable parameters = new Hashtable();
        /// <summary>
        /// Body sections in sending order. Nothing removes entries, so a retry in ExecuteMethod
        /// sends the same list again.
        /// </summary>
        private List<Part> parts = new List<Part>();

        public MultipartPostMethod(String url)
            : base(url)
        {
            Method = FSCConstants.HTTP_POST_METHOD;
        }

        public Hashtable Parameters
        {
            get
            {
                return parameters;
            }
            set
            {
                parameters = value;
            }
        }

        public void AddPart(Part part)
        {
            parts.Add(part);
        }

        /// <summary>
        /// Wraps the pair as a StringPart that joins the body with the other parts, in call order,
        /// rather than going into the Parameters table.
        /// </summary>
        public void AddParameter(String param, String val)
        {
            parts.Add(new StringPart(param, val));
        }


        /// <summary>
        /// Closing delimiter written after the last part. It starts with CRLF and ends with the
        /// double dash and CRLF, so its byte count is 8 plus the UTF-8 length of the boundary; a
        /// 10-character ASCII boundary gives an endBoundaryLength of 18.
        /// </summary>
        public static string endBoundary = "\r\n--" + HttpConstants.boundary + "--\r\n";
        public static byte[] endBoundaryBytes = HttpConstants.utf8encoding.GetBytes(endBoundary);
        public static int endBoundaryLength = endBoundaryBytes.Length;

        /// <summary>
        /// Computes the exact body size, fixes it as Content-Length, then writes the parts and the
        /// closing boundary to the request stream. The sum must equal the bytes SendData actually
        /// writes, because the request goes out with that fixed length.
        /// </summary>
        private void WriteParts(HttpClient client)
        {
            // HttpWebRequest reports -1 when no length has been set, and a length already set
            // counts as a prefix to the parts. Example: an unset length becomes 0, and parts of
            // 150 and 160 bytes plus an 18-byte end boundary give 328.
            long requestLength = Request.ContentLength;
            if (requestLength < 0)
            {
                requestLength = 0;              /* maybe not a good decision */
            }
            foreach (Part part in parts)
            {
                requestLength += part.LengthOfData();
            }
            requestLength += endBoundaryLength;

            if (FSCConstants.Logger.IsDebugEnabled)
                Console.WriteLine("endBoundary length = " + endBoundaryLength);
            // Set before GetRequestStream, because a request's length cannot be changed once its
            // stream has been opened.
            Request.ContentLength = requestLength;

            if (FSCConstants.Logger.IsDebugEnabled)
            {
                Console.WriteLine("------begin post dump---------------------------------------------------------");
                string[] keys = Request.Headers.AllKeys;
                for (int index = 0; index < keys.Length; index++)
                {
                    Console.WriteLine(keys[index] + ": " + Request.Headers[keys[index]]);
                }
                Console.WriteLine("Content-Length: " + Request.ContentLength);
            }

            Stream requestStream = null;
                try
                {
                    requestStream = Request.GetRequestStream();

                    foreach (Part part in parts)
                    {
                        part.SendData(requestStream);
                    }

                    if (FSCConstants.Logger.IsDebugEnabled)
                        Console.Write(endBoundary);
                    requestStream.Write(endBoundaryBytes, 0, endBoundaryLength);
                }
                catch (WebException ex)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(ex.GetType().Name + " Message:      " + ex.Message);
                        Console.WriteLine(ex.GetType().Name + " Status Name:  " + ex.Status.ToString("G"));
                        Console.WriteLine(ex.GetType().Name + " Status Value: " + ex.Status.ToString("D"));
                        Console.WriteLine(ex.StackTrace);
                    }

                    String strFscCode = FSCConstants.TEXTID_ERROR_NO_STATUS;
                    int nHttpCode = -1;
                    // Connection drops are rethrown unchanged so that the WebException handler in
                    // ExecuteMethod can read the status and retry. Any other status is wrapped in
                    // an FSCException with no HTTP code (-1), which ExecuteMethod rethrows without
                    // retrying.
                    if (ex.Status == WebExceptionStatus.KeepAliveFailure ||
                        ex.Status == WebExceptionStatus.ConnectionClosed)
                    {
                        throw ex;
                    }
                    else
                    {
                        throw new FSCException(HttpConstants.Localizer, ex, Url, nHttpCode, strFscCode);
                    }
                }
                catch (FileNotFoundException ex)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(ex.GetType().Name + " Message: " + ex.Message);
                        Console.WriteLine(ex.StackTrace);
                    }
                    // Rethrown without aborting the request; since it is an IOException, it
                    // reaches ExecuteMethod's IOException handler, which retries once.
                    throw ex;
                }
                catch (ProtocolViolationException ex)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(ex.GetType().Name + " Message: " + ex.Message);
                        Console.WriteLine(ex.StackTrace);
                    }
                    // ProtocolViolationException is not an IOException, so ExecuteMethod's general
                    // handler turns it into an FSCFailoverException with no retry.
                    throw ex;
                }
                catch (IOException ex)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(ex.GetType().Name + " Message: " + ex.Message);
                        Console.WriteLine(ex.StackTrace);
                    }
                    // A half-written request, such as one cancelled from the progress
                    // callback, is aborted so that its connection is freed for the next request.
                    Request.Abort();
                    throw ex;
                }
                catch (Exception ex)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(ex.GetType().Name + " Message: " + ex.Message);
                        Console.WriteLine(ex.StackTrace);
                    }
                    // Any other failure while writing becomes an FSCFailoverException.
                    throw new FSCFailoverException(ex);
                }
                finally
                {
                    // Runs on success and failure alike; on success, closing the stream completes
                    // the body before ExecuteMethod asks for the response.
                    if (requestStream != null)
                    {
                        requestStream.Close();
                    }
                }
        }

        /// <summary>
        /// Sends the multipart request, retrying once on a dropped connection.
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        public override Int32 ExecuteMethod(HttpClient client)
        {
            Int32 nHttpCode = 0;
            // The loop test compares before it decrements. A value of 2 lets the first pass run
            // and leaves 1, so a retryable failure continues into a second pass. That pass leaves
            // 0, which makes any further failure throw, so at most two requests are sent.
            Int32 attemptsLeft = 2;

            while (attemptsLeft-- > 0)
            {
                // Each pass clears the previous pass's response and gets a new request object from
                // BuildRequest, because an HttpWebRequest can be sent only once.
                Response = null;
                BuildRequest(client);
                Request.Method = FSCConstants.HTTP_POST_METHOD;

                // This boundary must match the one StringPart writes before each part and the one
                // endBoundary writes at the end.
                Request.ContentType = "multipart/form-data; boundary=" + HttpConstants.boundary;

                /* Tracker 606809 (C#) 100-continue handling. */
                Request.ServicePoint.Expect100Continue = false;

                if (FSCConstants.Logger.IsDebugEnabled)
                {
                    Console.WriteLine("#### " + DateTime.Now.ToString("o") + " #### req web start");
                }

                try
                {
                    /* WriteParts sends the HTTP request. */
                    WriteParts(client);

                    /* NOTE: The first time either GetResponse or GetResponseStream is called in a program, there is
                     * a static constructor which starts running the HTTP proxy autoconfiguration detection
                     * process on the first network connection thread. This takes about 7-8 seconds in my testing. 
                     * This means, effectively, all network connection attempts by this program are serialized behind
                     * the first one. Once the proxy autoconfiguration detection succeeds or times out, all 
                     * subsequent network connection attempts can proceed en parallel as you would expect.
                     */
                    Response = (HttpWebResponse)Request.GetResponse();
                }
                catch (WebException wex)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(wex.GetType().Name + " Message:      " + wex.Message);
                        Console.WriteLine(wex.GetType().Name + " Status Name:  " + wex.Status.ToString("G"));
                        Console.WriteLine(wex.GetType().Name + " Status Value: " + wex.Status.ToString("D"));
                        Console.WriteLine(wex.StackTrace);
                    }

                    // Only these two statuses are retried, and only while a pass remains; on the
                    // second pass they fall through to the same handling as other statuses.
                    if (wex.Status == WebExceptionStatus.KeepAliveFailure ||
                        wex.Status == WebExceptionStatus.ConnectionClosed)
                    {
                        if (attemptsLeft > 0)
                            continue;       /* retry please */
                    }
                    // An HTTP error status such as 404 arrives as a WebException carrying the
                    // response, and keeping it lets the method return the mapped code instead of
                    // throwing. A failure with no response is rethrown.
                    Response = (HttpWebResponse)wex.Response;
                    if (Response == null)
                    {
                        throw wex;
                    }
                }
                catch (IOException ex)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(ex.GetType().Name + " Message: " + ex.Message);
                        Console.WriteLine(ex.StackTrace);
                    }

                    // Covers write failures from WriteParts, including FileNotFoundException, as
                    // well as read failures from GetResponse.
                    if (attemptsLeft > 0)
                        continue;                   /* retry please */

                    throw ex;
                }
                catch (FSCException ex)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(ex.GetType().Name + " Message: " + ex.Message);
                        Console.WriteLine(ex.StackTrace);
                    }
                    // WriteParts raises this for non-retryable WebException statuses, and it is
                    // passed on unchanged.
                    throw ex;
                }
                catch (Exception ex)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(ex.GetType().Name + " Message: " + ex.Message);
                        Console.WriteLine(ex.StackTrace);
                    }
                    throw new FSCFailoverException(ex);
                }
                finally
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine("#### " + DateTime.Now.ToString("o") + " #### req web done");
                    }

                }
                // Reached only once a response exists, either returned directly or taken from a
                // WebException.
                break;
            }
            // Response is non-null here, because every path that leaves the loop without an
            // exception goes through the break.
            nHttpCode = FSCConstants.MapNetHttpStatus(Response.StatusCode);

            if (FSCConstants.Logger.IsDebugEnabled)
            {
                Console.WriteLine("Response Status Code Name:   " + Response.StatusCode.ToString("G"));
                Console.WriteLine("Response Status Code Value:  " + Response.StatusCode.ToString("D"));
                Console.WriteLine("Response Status Description: " + Response.StatusDescription);
                Console.WriteLine("Response Length: " + Response.ContentLength);

                Console.WriteLine("Content Length: " + Response.ContentLength);
                Console.WriteLine("Content Type: " + Response.ContentType);
                Console.WriteLine("Date: " + Response.Headers["Date"]);
                Console.WriteLine("Server: " + Response.Server);


            }

            return nHttpCode;
        }


    }
}
