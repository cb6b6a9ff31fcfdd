/*
 * Runs an HTTP GET through HttpMethodBase with at most one retry, rebuilding the request from the
 * client's settings on each attempt. A keep-alive failure, a closed connection or an IOException
 * on the first attempt leads to a second attempt. Other WebExceptions that carry a response, such
 * as error statuses, are kept as Response instead of being thrown, so the numeric status code is
 * returned for them too.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using log4net;
    using System;
    using System.IO;
    using System.Net;

    public class GetMethod : HttpMethodBase
    {
        public GetMethod(string url) : base(url)
        {
            this.Method = FSCConstants.HTTP_GET_METHOD;
        }

        public override int ExecuteMethod(HttpClient client)
        {
            // The post-decrement makes attemptsLeft 1 on the first pass and 0 on the second, so
            // "attemptsLeft > 0" allows a retry only after the first attempt.
            for (int attemptsLeft = 2; attemptsLeft-- > 0; )
            {
                // Clearing Response keeps an earlier attempt's response from being returned.
                base.Response = null;
                base.BuildRequest(client);
                try
                {
                    base.Response = (HttpWebResponse)base.Request.GetResponse();
                }
                catch (ProtocolViolationException exception)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(exception.GetType().Name + " Message: " + exception.Message);
                        Console.WriteLine(exception.StackTrace);
                    }
                    throw exception;
                }
                catch (WebException webException)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(webException.GetType().Name + " Message:      " + webException.Message);
                        Console.WriteLine(webException.GetType().Name + " Status Name:  " + webException.Status.ToString("G"));
                        Console.WriteLine(webException.GetType().Name + " Status Value: " + webException.Status.ToString("D"));
                        Console.WriteLine(webException.StackTrace);
                    }
                    if (((webException.Status == WebExceptionStatus.KeepAliveFailure) || (webException.Status == WebExceptionStatus.ConnectionClosed)) && (attemptsLeft > 0))
                    {
                        continue;
                    }
                    // HttpWebRequest reports HTTP error statuses as a WebException that carries
                    // the response. That response is kept so the caller can read its status and
                    // body.
                    base.Response = (HttpWebResponse)webException.Response;
                    if (base.Response == null)
                    {
                        throw webException;
                    }
                }
                catch (IOException ioException)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(ioException.GetType().Name + " Message: " + ioException.Message);
                        Console.WriteLine(ioException.StackTrace);
                    }
                    if (attemptsLeft > 0)
                    {
                        continue;
                    }
                    throw ioException;
                }
                catch (InvalidOperationException invalidOperation)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(invalidOperation.GetType().Name + " Message: " + invalidOperation.Message);
                        Console.WriteLine(invalidOperation.StackTrace);
                    }
                    throw invalidOperation;
                }
                // The loop is left after a response, whether it succeeded or was an error
                // response.
                break;
            }
            // Converts the HttpStatusCode enum to its number, for example 200 for OK.
            return Convert.ToInt32(base.Response.StatusCode);
        }
    }
}
