/*
 * Keeps the client proxy's fixed identity strings and returns them from static getters; the user
 * agent string is built from them once.
 */
namespace com.garsato.fms.servercache.proxy
{
    public class FSCNetClientProxyInfo
    {
        private static readonly string VERSION = "8.2";
        private static readonly string BUILD_DATE = "2009";
        private static readonly string PRODUCT = "FMS-FSCNetClientProxy";
        /// <summary>
        /// Format is product/version (bd:build date).
        /// </summary>
        private static readonly string USER_AGENT = PRODUCT + "/" + VERSION + " (bd:" + BUILD_DATE + ")";

        private static readonly string ASSEMBLY_VERSION_STRING = "FSCNETClientProxy version: " + VERSION + ", build date: " + BUILD_DATE;

        private FSCNetClientProxyInfo()
        {
        }

        public static string GetVersion()
        {
            return VERSION;
        }

        public static string GetBuildDate()
        {
            return BUILD_DATE;
        }

        public static string GetUserAgent()
        {
            return USER_AGENT;
        }

        /// <summary>
        /// Lower-case main is not a C# program entry point, so this prints only when called
        /// directly.
        /// </summary>
        public static void main(string[] ignoredArgs)
        {
            System.Console.WriteLine(ASSEMBLY_VERSION_STRING);
        }
    }
}
