/*
 * Shared static values for the multipart code: the default content charset, the fixed boundary
 * that FilePartBase writes before each part, one shared UTF8Encoding, and a process-wide localizer
 * that HttpClient and HttpMethodBase expose.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using com.garsato.fms.ticket.ticketinternal;
    using log4net;
    using System;
    using System.Text;

    public class HttpConstants
    {
        public static string DEFAULT_CONTENT_CHARSET = "ISO-8859-1";
        /// <summary>
        /// Stays null until something assigns Localizer.
        /// </summary>
        private static LocaleMessage localizer = null;
        /// <summary>
        /// Multipart requires that the boundary string never appear inside a part body.
        /// </summary>
        public static readonly string boundary = "----3141592653589793238462643383279502884197169399";
        public static UTF8Encoding utf8encoding = new UTF8Encoding();

        public static byte[] GetAsciiBytes(string data)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            if (data == null)
            {
                // A null string is rejected here before encoding starts.
                throw new ArgumentException("Parameter may not be null");
            }
            try
            {
                // returns same as data, except that all unicode characters are transformed into '?'
                return encoding.GetBytes(data);
            }
            catch (Exception exception)
            {
                throw exception;
            }
        }

        public static LocaleMessage Localizer
        {
            get
            {
                return localizer;
            }
            set
            {
                localizer = value;
            }
        }
    }
}
