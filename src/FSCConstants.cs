/*
 * Holds the proxy client's shared constants: header and form-part names, status codes, error
 * descriptors and buffer sizes. The static constructor reads an optional buffer size from
 * application settings once, before the class is first used, and derives the socket buffer size
 * from it. Logging is set up lazily through the LoggingIsEnabled setter. The first set picks a
 * log4net logger or a NoOpLog, and later sets change nothing. Helper methods test status codes
 * against fixed sets and turn HttpStatusCode values into plain ints.
 */
using System;
using System.Text;
using System.Collections.Specialized;
using System.Net;
using System.Configuration;
using com.garsato.fms.ticket.ticketinternal;
using log4net;

namespace com.garsato.fms.servercache.proxy
{
    public class FSCConstants
    {
        // flag and logger 
        static private bool loggingIsEnabled = false;
        /// <summary>
        /// Stays null until LoggingIsEnabled is first set, so Logger returns null before that.
        /// </summary>
        static private ILog logger = null;

        /////// end flag and logger

        public static readonly String PACKAGE_NAME = "com.garsato.fms.servercache.proxy";

        public static readonly String BOOTSTRAP_URL_REQUEST = "mapClientIPToFSCs";
        public static readonly String BOOTSTRAP_URL_PARAMETER_CLIENT = "client";

        // http session variables
        public static readonly String HTTP_REQ_USER_AGENT = "User-Agent";
        public static readonly String HTTP_REQ_TIMEOUT = "Timeout";
        public static readonly String HTTP_REQ_METHOD = "Method";
        public static readonly String HTTP_RESP_ERROR_CODE_PARAMETER = "X-FSC-ERROR-CODE";
        public static readonly String HTTP_RESP_ERROR_INDEX_PARAMETER = "X-FSC-ERROR-INDEX";


        /// <summary>
        /// This is not an HTTP status. Some descriptors below carry it in place of one.
        /// fscLocalizableHttpErrorTypes accepts it along with the five error codes, so
        /// FSCException.getMessage looks those messages up by text id.
        /// </summary>
        public static readonly int CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE = -2;

        // http result codes
        public static readonly int HTTP_SUCCESS_CODE_200 = 200;
        public static readonly int HTTP_SUCCESS_CODE_204 = 204;
        public static readonly int HTTP_SUCCESS_CODE_206 = 206;
        public static readonly int HTTP_ERROR_CODE_400 = 400;
        public static readonly int HTTP_ERROR_CODE_404 = 404;
        public static readonly int HTTP_ERROR_CODE_405 = 405;
        public static readonly int HTTP_ERROR_CODE_416 = 416;
        public static readonly int HTTP_ERROR_CODE_500 = 500;
        public static readonly int HTTP_ERROR_CODE_503 = 503;
        public static readonly String HTTP_REQ_TICKET_PARAMETER = "X-Ticket";
        public static readonly String HTTP_REQ_POLICY = "X-Policy";


        public static String HTTP_GET_METHOD = "GET";
        public static String HTTP_POST_METHOD = "POST";

        /// <summary>
        /// BuffSize starts at 65536, and a configured value below 16384 is raised to 16384.
        /// </summary>
        public static readonly int DEFAULT_BUFF_SIZE = 65536;
        public static readonly int MINIMUM_BUFF_SIZE = 16384;
        static private int buffSize = DEFAULT_BUFF_SIZE;

        private static readonly int MINIMUM_SOCKET_BUFF_SIZE = 8192;
        private static readonly int SOCKET_BUFF_PAD = 1024;
        /// <summary>
        /// Static initializers run in text order before the static constructor, so buffSize already
        /// holds its default here: 65536 * 2 + 1024 = 132096. The static constructor recomputes
        /// this value after reading a configured size.
        /// </summary>
        static private int socketBuffSize = buffSize * 2 + SOCKET_BUFF_PAD;
        /// <summary>
        /// Key that the static constructor looks up in ConfigurationManager.AppSettings.
        /// </summary>
        public static readonly String BUFF_SIZE_PROPERTY = "com.garsato.fms.servercache.FSCConstants.buffSize";

        public static bool LoggingIsEnabled
        {
            get
            {
                return loggingIsEnabled;
            }
            set
            {
                // Only the first set has an effect, because InitLogger does nothing once logger is
                // non-null. If the first set is false, a later true leaves logging off.
                InitLogger(value);
            }
        }

        public static ILog Logger
        {
            get
            {
                return logger;
            }
        }

        public static readonly String FMS_FORMPART_FILEDATA = "FMS_FORMPART_FILEDATA";
        public static readonly String FMS_FORMPART_UPLOAD_TICKET = "FMS_FORMPART_TICKET";
        public static readonly String FMS_FORMPART_ROLLBACK_FILESTOREID = "FMS_FORMPART_ROLLBACK_FILESTOREID";
        public static readonly String FMS_FORMPART_ROLLBACK_TICKET = "FMS_FORMPART_ROLLBACK_TICKET";
        public static readonly String FMS_FORMPART_TRANSFER_WRITE_TICKET = "FMS_FORMPART_TRANSFER_WRITE_TICKET";
        public static readonly String FMS_FORMPART_TRANSFER_READ_TICKET = "FMS_FORMPART_TRANSFER_READ_TICKET";

        public static readonly String FMS_FORMPART_RESULT_UPLOAD_SUCCESS_DEST = "RESULT_UPLOAD_SUCCESS_DEST";
        public static readonly String FMS_FORMPART_RESULT_ROLLBACK_SUCCESS = "RESULT_ROLLBACK_SUCCESS";
        public static readonly String FMS_FORMPART_RESULT_ERROR = "RESULT_ERROR_CODE";
        public static readonly String FMS_FORMPART_CONTINUE_ON_ERROR = "FMS_FORMPART_CONTINUE_ON_ERROR";

        public static readonly String TEXTID_ERROR_NO_STATUS = "ERROR_NO_STATUS_0";
        public static readonly String STATUS_LINE_ENCODING = "UTF-8";

        /// <summary>
        /// Each descriptor pairs an HTTP code with an error code and a text id. The digit that ends
        /// each text id matches the parameter count of its FSCErrorInfo class: NO_ROUTE_3 uses
        /// FSCErrorInfo3, whose GetLocalizableMsg takes three strings.
        /// </summary>
        public static readonly FSCErrorInfo0 ERROR_CLIENT_UNMAPPABLE_0 =
            new FSCErrorInfo0(CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE, -9032, "ERROR_CLIENT_UNMAPPABLE_0");
        public static readonly FSCErrorInfo0 ERROR_NO_BOOTSTRAP_SERVERS =
            new FSCErrorInfo0(CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE, -9031, "NO_BOOTSTRAP_SERVERS_AVAIL_0");
        public static readonly FSCErrorInfo0 ERROR_USER_CANCEL_0 =
            new FSCErrorInfo0(CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE, -9501, "USER_CANCEL_0");
        public static readonly FSCErrorInfo1 ERROR_ALL_SERVERS_FAILED_1 =
            new FSCErrorInfo1(CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE, -9502, "ALL_SERVERS_FAILED_1");
        public static readonly FSCErrorInfo0 ERROR_ONLY_TCENG_TICKETS_ALLOWED_0 =
            new FSCErrorInfo0(CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE, -9503, "ONLY_TCENG_TICKETS_ALLOWED_0");

        public static FSCErrorInfo4 ERROR_VOLUME_FILE_NOT_FOUND_4 =
            new FSCErrorInfo4(HTTP_ERROR_CODE_404, -9101, "VOLUME_FILE_NOT_FOUND_4");

        // client

        public static readonly FSCErrorInfo1 ERROR_UNKNOWN_TICKET_TYPE =
            new FSCErrorInfo1(HTTP_ERROR_CODE_400, -9004, "UNKNOWN_TICKET_TYPE_1");
        public static readonly FSCErrorInfo1 ERROR_GENERAL_EXCEPTION_1 =
            new FSCErrorInfo1(HTTP_ERROR_CODE_400, -9008, "GENERAL_EXCEPTION_1");
        public static FSCErrorInfo3 ERROR_NO_ROUTE_3 =
            new FSCErrorInfo3(HTTP_ERROR_CODE_400, -9009, "NO_ROUTE_3");

        public static FSCErrorInfo0 ERROR_METHOD_NOT_ALLOWED =
            new FSCErrorInfo0(HTTP_ERROR_CODE_405, -9023, "METHOD_NOT_ALLOWED_0");


        public static readonly String DEFAULT_TRANSFER_ENCODING = "binary";

        public static String CONTENT_DISPOSITION = "Content-Disposition: ";
        public static String BOUNDARY = "boundary";
        public static String CONTENT_TYPE = "Content-Type: ";
        public static String CHARSET = "charset=";
        public static String CONTENT_TRANSFER_ENCODING = "Content-Transfer-Encoding: ";
        public static readonly String FORM_PART_HEADER_DEFAULT_CONTENT_TYPE = "text/plain; ";
        public static readonly String FORM_PART_HEADER_DEFAULT_CHARSET = "US-ASCII";
        public static readonly String FORM_PART_HEADER_DEFAULT_TRANSFER_ENCODING = "8bit";

        public static readonly String DEFAULT_CONTENT_TYPE = "application/octet-stream; ";
        public static readonly String DEFAULT_CHARSET = "ISO-8859-1";

        static FSCConstants()
        {

            NameValueCollection settings = null;
            String strValue = null;
            // the input sizes in bytes
            try
            {
                settings = ConfigurationManager.AppSettings;
                strValue = settings.Get(BUFF_SIZE_PROPERTY);
            }
            catch (Exception e)
            {
                // not set
                Console.WriteLine(e.ToString());
                // Any failure reading settings is printed and ends the constructor here, leaving
                // buffSize at 65536 and socketBuffSize at 132096.
                return;
            }

            if (strValue != null)
            {
                try
                {
                    // ParseInt returns 0 for text it can't parse, and 0 then falls below the
                    // minimum. Example: "8K" gives 8192, which is raised to 16384, and
                    // socketBuffSize becomes 16384 * 2 + 1024 = 33792.
                    buffSize = ConfigValueParser.ParseInt(strValue);

                    if (buffSize < MINIMUM_BUFF_SIZE)
                    {
                        buffSize = MINIMUM_BUFF_SIZE;
                        Console.WriteLine(BUFF_SIZE_PROPERTY + " is less than minimum, setting to minimum "
                                + buffSize);
                    }
                    else
                    {
                        Console.WriteLine(BUFF_SIZE_PROPERTY + "=" + buffSize);
                    }

                    socketBuffSize = buffSize * 2 + SOCKET_BUFF_PAD;
                }
                catch (FormatException)
                {
                    Console.WriteLine("Invalid " + BUFF_SIZE_PROPERTY + " value " + strValue);
                }
                catch (OverflowException)
                {
                    Console.WriteLine("Invalid " + BUFF_SIZE_PROPERTY + " value " + strValue);
                }
            }
        }

        // private area

        // lazy init logger

        static private void InitLogger(bool loggingIsEnabled)
        {
            // The null check makes setup happen once. The flag becomes true only together with a
            // log4net logger, so the NoOpLog path leaves it false.
            if (logger == null)
            {
                if (loggingIsEnabled)
                {
                    // log4net names this logger after CommonsFSCWholeFileIOImpl, not FSCConstants,
                    // so output appears under that type's logger name.
                    logger = LogManager.GetLogger(typeof(CommonsFSCWholeFileIOImpl));
                    FSCConstants.loggingIsEnabled = true;
                }
                else
                {
                    logger = new NoOpLog();
                }
            }
        }

        // public part

        public static int BuffSize
        {
            // Always at least 16384: it is 65536 when no setting is read, and a configured value
            // below the minimum is raised.
            get
            {
                return buffSize;
            }
        }

        /// <summary>
        /// Joins entries with commas and skips nulls unless showNulls is set, which writes them as
        /// empty entries. Example: {"a", null, "b"} gives "a,b", or "a,,b" with showNulls. A null
        /// array gives the text "null", and an empty array gives an empty string.
        /// </summary>
        public static String formatStringArray(String[] sa, bool showNulls)
        {
            if (sa == null)
            {
                return "null";
            }
            else
            {
                StringBuilder reply = new StringBuilder();
                int count = 0;
                for (int i = 0; i < sa.Length; i++)
                {
                    if ((sa[i] != null) || showNulls)
                    {
                        // count holds the number of entries already written, so a comma goes
                        // before each written entry except the first, even when leading nulls were
                        // skipped.
                        if (count != 0)
                        {
                            reply.Append(",");
                        }
                        if (sa[i] != null)
                        {
                            reply.Append(sa[i]);
                        }
                        count++;
                    }
                }

                return reply.ToString();
            }
        }

        // helper function for determining http protocol errors caught by fsc client
        // these errors will not go away on a server by server basis
        // http codes are:
        // 400 - bad request
        // 404 - not found
        // 405 - method not allowed
        // 416 - requested range not satisfiable
        // 503 - service failure
        public static bool fscHttpErrorTypes(int httpcode)
        {
            // 500 is not in this set, so fscHttpErrorTypes(500) returns false.
            return ((httpcode == HTTP_ERROR_CODE_400) ||
                (httpcode == HTTP_ERROR_CODE_404)
                || (httpcode == HTTP_ERROR_CODE_405) ||
                (httpcode == HTTP_ERROR_CODE_416)
                || (httpcode == HTTP_ERROR_CODE_503));
        }


        // same as http error types but includes CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE
        public static bool fscLocalizableHttpErrorTypes(int httpcode)
        {
            // Example: -2 returns true here but false from fscHttpErrorTypes.
            return fscHttpErrorTypes(httpcode) ||
                    httpcode == CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE;
        }

        // subset of HTTP codes that the server might send, assumes 400
        // for others

        public static int MapNetHttpStatus(HttpStatusCode netHttpStatusCode)
        {
            switch (netHttpStatusCode)
            {
                case HttpStatusCode.OK: return HTTP_SUCCESS_CODE_200;
                case HttpStatusCode.NoContent: return HTTP_SUCCESS_CODE_204;
                case HttpStatusCode.PartialContent: return HTTP_SUCCESS_CODE_206;
                case HttpStatusCode.BadRequest: return HTTP_ERROR_CODE_400;
                case HttpStatusCode.NotFound: return HTTP_ERROR_CODE_404;
                case HttpStatusCode.MethodNotAllowed: return HTTP_ERROR_CODE_405;
                case HttpStatusCode.RequestedRangeNotSatisfiable: return HTTP_ERROR_CODE_416;
                case HttpStatusCode.InternalServerError: return HTTP_ERROR_CODE_500;
                case HttpStatusCode.ServiceUnavailable: return HTTP_ERROR_CODE_503;
                // Any status not listed above, for example HttpStatusCode.Created, becomes 400.
                default: return HTTP_ERROR_CODE_400;
            }
        }

        /// <summary>
        /// Tests the same five codes as fscHttpErrorTypes, so both methods give the same result for
        /// every input.
        /// </summary>
        public static bool FSCHttpErrorTypes(int httpcode)
        {
            return (httpcode == HTTP_ERROR_CODE_400) ||
                   (httpcode == HTTP_ERROR_CODE_404) ||
                   (httpcode == HTTP_ERROR_CODE_405) ||
                   (httpcode == HTTP_ERROR_CODE_416) ||
                   (httpcode == HTTP_ERROR_CODE_503);
        }
    }
}
