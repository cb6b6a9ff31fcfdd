/*
 * Exception types for the proxy client. FSCExceptionBase requires a LocaleMessage localizer and
 * keeps the raw message text. FSCException adds HTTP, error and index codes, and its getMessage
 * turns the raw text into a localized message on demand. FSCFailoverException wraps another
 * exception and copies that exception's message.
 */
using System;
using System.Reflection;
using com.garsato.fms.ticket.ticketinternal;

namespace com.garsato.fms.servercache.proxy
{
    [Serializable]
    public class FSCExceptionBase : Exception
    {
        // private data
        protected LocaleMessage localizer;
        protected String localizedMessage;

        private String rawMessage;

        // public properties
        protected String RawMessage
        {
            get
            {
                return this.rawMessage;
            }
            set
            {
                this.rawMessage = value;
            }
        }

        protected FSCExceptionBase(LocaleMessage lm, String message, Exception cause)
            : base(message, cause)
        {

            // getMessage calls the localizer without checking it, so a localizer must be present
            // when the exception is built.
            if (lm == null)
            {
                throw new ArgumentNullException("lm (the localizer) can not be null");
            }

            this.localizer = lm;
        }

        protected FSCExceptionBase(LocaleMessage lm)
            : this(lm, null, null)
        {
        }

        protected FSCExceptionBase(LocaleMessage lm, String msg)
            : this(lm, msg, null)
        {
        }
    }

    [Serializable]
    public class FSCException : FSCExceptionBase
    {

        public static readonly int GENERIC_ERROR_CODE = -1;

        // private data

        private int errorCode;

        private int httpCode;
        private int errorIndex;

        public int ErrorCode
        {
            get
            {
                return this.errorCode;
            }
            set
            {
                this.errorCode = value;
            }
        }

        public int HttpCode
        {
            get
            {
                return this.httpCode;
            }
            set
            {
                this.httpCode = value;
            }
        }

        public int ErrorIndex
        {
            get
            {
                return this.errorIndex;
            }
            set
            {
                this.errorIndex = value;
            }
        }

        /// <summary>
        /// cause must not be null, because cause.Message is read in the base call before this body
        /// runs.
        /// </summary>
        public FSCException(LocaleMessage lm, Exception cause,
                  String aServerURI, int httpStatus, String rawText) :
                base(lm, cause.Message, cause)
        {
            if (lm == null)
            {
                throw new ArgumentNullException("lm (the localizer) can not be null");
            }

            // Defaults are no cached message, index -1 and GENERIC_ERROR_CODE. Callers change
            // ErrorCode and ErrorIndex through their setters.
            this.localizedMessage = null;
            this.errorIndex = -1;
            this.errorCode = GENERIC_ERROR_CODE;
            this.httpCode = httpStatus;
            this.RawMessage = rawText;
            this.localizer = lm;
        }

        public FSCException(LocaleMessage lm,
                  String aServerURI, int httpStatus, String rawText) : base(lm)
        {
            if (lm == null)
            {
                throw new ArgumentNullException("lm (the localizer) can not be null");
            }

            this.localizedMessage = null;
            this.errorIndex = -1;
            this.errorCode = GENERIC_ERROR_CODE;
            this.httpCode = httpStatus;
            this.RawMessage = rawText;
            this.localizer = lm;
        }

        /// <summary>
        /// Builds the message once and caches it in localizedMessage, so later changes to HttpCode
        /// or RawMessage don't alter it. This method does not override Exception.Message, which
        /// keeps the value given to the base constructor.
        /// </summary>
        public String getMessage()
        {
            if (this.localizedMessage == null)
            {
                // For the localizable codes, LocalizableMessage splits RawMessage into a text id
                // and parameters, which are looked up in this assembly under PACKAGE_NAME. For
                // other codes, such as 500, the raw text is used unchanged.
                if (FSCConstants.fscLocalizableHttpErrorTypes(this.httpCode))
                {
                    this.localizedMessage =
                        this.localizer.GetMessageFromTextId(Assembly.GetExecutingAssembly(), FSCConstants.PACKAGE_NAME,
                                           LocalizableMessage.GetTextId(this.RawMessage),
                                           LocalizableMessage.GetParams(this.RawMessage));
                }
                else
                {
                    this.localizedMessage = this.RawMessage;
                }

                // do the inner exception if there is one

                if (InnerException != null)
                {
                    // Example: raw text "timeout" with an inner exception whose message is
                    // "refused" gives "timeout ( caused by: refused )".
                    this.localizedMessage = this.localizedMessage + " ( caused by: "
                                              + InnerException.Message + " )";
                }
            }
            return this.localizedMessage;
        }
    }

    [Serializable]
    public class FSCFailoverException : Exception
    {
        /// <summary>
        /// A null cause gives an empty message. Otherwise Message and Source both carry the cause's
        /// message.
        /// </summary>
        public FSCFailoverException(Exception cause)
            : base(((cause != null) ? cause.Message : ""), cause)
        {
            if (cause != null)
            {
                this.Source = cause.Message;
            }
        }
    }
}
