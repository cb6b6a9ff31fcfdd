/*
 * Hands each caller a new HttpClient. Nothing is cached or shared between calls, and the private
 * constructor blocks instances.
 */
using log4net;
using com.garsato.fms.servercache.proxy.HTTPCommonsEmulator;

namespace com.garsato.fms.servercache.proxy
{
    public class DefaultHttpClientFactory
    {
        private DefaultHttpClientFactory()
        {
        }

        public static HttpClient GetHttpClient(ILog logger)
        {
            HttpClient hc = new HttpClient();
            return hc;
        }
    }
}
