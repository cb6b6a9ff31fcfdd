/*
 * Holds the connection settings that HttpMethodBase.BuildRequest copies onto each new
 * HttpWebRequest: the timeout, the read/write timeout and the proxy. ExecuteMethod passes control
 * to the method object, which reads these settings back from this client. A change affects only
 * requests built after it.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using com.garsato.fms.ticket.ticketinternal;
    using System.Net;

    public class HttpClient
    {
        /// <summary>
        /// These public statics are read when each instance is created, so changing them later
        /// affects only clients created afterwards.
        /// </summary>
        public static int DEFAULT_HTTP_READ_WRITE_TIMEOUT_MS = CommonsFSCWholeFileIOImpl.DEFAULT_READ_WRITE_TIMEOUT_MS;
        public static int DEFAULT_HTTP_TIMEOUT_MS = CommonsFSCWholeFileIOImpl.DEFAULT_TIMEOUT_MS;
        private int m_read_write_timeout_ms = DEFAULT_HTTP_READ_WRITE_TIMEOUT_MS;
        private int m_timeout_ms = DEFAULT_HTTP_TIMEOUT_MS;
        /// <summary>
        /// Each client starts with the system's default proxy settings.
        /// </summary>
        private System.Net.WebProxy m_proxy = System.Net.WebProxy.GetDefaultProxy();

        public int ExecuteMethod(HttpMethodBase method)
        {
            return method.ExecuteMethod(this);
        }

        public static LocaleMessage Localizer
        {
            get
            {
                return HttpConstants.Localizer;
            }
        }

        public int TimeoutMS
        {
            get
            {
                return this.m_timeout_ms;
            }
            set
            {
                this.m_timeout_ms = value;
            }
        }

        public int ReadWriteTimeoutMS
        {
            get
            {
                return this.m_read_write_timeout_ms;
            }
            set
            {
                this.m_read_write_timeout_ms = value;
            }
        }

        public WebProxy Proxy
        {
            get
            {
                return this.m_proxy;
            }
            set
            {
                this.m_proxy = value;
            }
        }
    }
}
