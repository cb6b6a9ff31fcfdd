/*
 * Integer forms of HttpStatusCode NoContent (204) and OK (200), for comparing with GetStatusCode
 * and ExecuteMethod results.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    public class HttpStatus
    {
        public static readonly int SC_NO_CONTENT = (int)System.Net.HttpStatusCode.NoContent;
        public static readonly int SC_OK = (int)System.Net.HttpStatusCode.OK;
    }
}
