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

        /// <summary>
        /// Makes two attempts at most. Only keep-alive or connection-closed web errors and
        /// IOExceptions get a second attempt.
        /// </summary>
        public override int ExecuteMethod(HttpClient client)
        {
            for (int num = 2; num-- > 0; )
            {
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
                catch (WebException exception2)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(exception2.GetType().Name + " Message:      " + exception2.Message);
                        Console.WriteLine(exception2.GetType().Name + " Status Name:  " + exception2.Status.ToString("G"));
                        Console.WriteLine(exception2.GetType().Name + " Status Value: " + exception2.Status.ToString("D"));
                        Console.WriteLine(exception2.StackTrace);
                    }
                    if (((exception2.Status == WebExceptionStatus.KeepAliveFailure) || (exception2.Status == WebExceptionStatus.ConnectionClosed)) && (num > 0))
                    {
                        continue;
                    }
                    // An HTTP error status that comes with a response is returned as a status code
                    // instead of being thrown.
                    base.Response = (HttpWebResponse)exception2.Response;
                    if (base.Response == null)
                    {
                        throw exception2;
                    }
                }
                catch (IOException exception3)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(exception3.GetType().Name + " Message: " + exception3.Message);
                        Console.WriteLine(exception3.StackTrace);
                    }
                    if (num > 0)
                    {
                        continue;
                    }
                    throw exception3;
                }
                catch (InvalidOperationException exception4)
                {
                    if (FSCConstants.Logger.IsDebugEnabled)
                    {
                        Console.WriteLine(exception4.GetType().Name + " Message: " + exception4.Message);
                        Console.WriteLine(exception4.StackTrace);
                    }
                    throw exception4;
                }
                break;
            }
            return Convert.ToInt32(base.Response.StatusCode);
        }
    }
}
