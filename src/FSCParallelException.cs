/*
 * Holds the per-item outcome of a parallel server call as three arrays that share one index:
 * result values, error codes and raw messages, plus the server URI. The constructor rejects null
 * arrays, arrays of different lengths and a null localizer, then stores the array references it
 * was given. Messages are localized only when asked for and cached in localizedMessages.
 * GetMessage fills one slot. GetLocalizedMessages fills only the slots whose error code is nonzero
 * and leaves the rest null.
 */
namespace com.garsato.fms.servercache.proxy
{
    using com.garsato.fms.ticket.ticketinternal;
    using System;
    using System.Reflection;

    [Serializable]
    public class FSCParallelException : FSCExceptionBase
    {
        private int[] errorcodes;
        private string[] localizedMessages;
        private string[] rawMessages;
        private string[] resultvalues;
        private string serverURI;

        /// <summary>
        /// The array checks run before the localizer check, so a call that is wrong in both ways
        /// reports the array problem first.
        /// </summary>
        public FSCParallelException(LocaleMessage lm, string detailMessage, string aServerURI, string[] results, int[] errors, string[] messages) : base(lm, detailMessage)
        {
            if ((results == null) || (errors == null) || (messages == null))
            {
                throw new ArgumentNullException("Array arguments must not be null");
            }
            if ((results.Length != errors.Length) || (results.Length != messages.Length))
            {
                throw new ArgumentNullException("Array arguments must be equal in size");
            }
            if (lm == null)
            {
                throw new ArgumentNullException("lm (the localizer) can not be null");
            }
            this.serverURI = aServerURI;
            this.resultvalues = results;
            this.errorcodes = errors;
            this.rawMessages = messages;
            base.localizer = lm;
        }

        /// <summary>
        /// Creates the cache on first use and localizes one raw message through the localizer with
        /// the text id and parameters that LocalizableMessage takes from it; later calls for the
        /// same index return the cached string. An index outside the arrays throws
        /// IndexOutOfRangeException.
        /// </summary>
        public string GetMessage(int index)
        {
            if (this.localizedMessages == null)
            {
                this.localizedMessages = new string[this.rawMessages.Length];
            }
            if (this.localizedMessages[index] == null)
            {
                this.localizedMessages[index] = this.localizer.GetMessageFromTextId(Assembly.GetExecutingAssembly(), FSCConstants.PACKAGE_NAME, LocalizableMessage.GetTextId(this.rawMessages[index]), LocalizableMessage.GetParams(this.rawMessages[index]));
            }
            return this.localizedMessages[index];
        }

        public int[] getErrorcodes()
        {
            return this.errorcodes;
        }

        public string[] GetLocalizedMessages()
        {
            if (this.localizedMessages == null)
            {
                this.localizedMessages = new string[this.rawMessages.Length];
            }
            // errorcodes has the same length as rawMessages because the constructor checks it.
            // With errors {0, 5}, only index 1 is localized and index 0 stays null in the returned
            // array.
            for (int i = 0; i < this.errorcodes.Length; i++)
            {
                if (this.errorcodes[i] != 0)
                {
                    this.GetMessage(i);
                }
            }
            return this.localizedMessages;
        }

        public string[] GetRawMessages()
        {
            return this.rawMessages;
        }

        public string[] GetResultvalues()
        {
            return this.resultvalues;
        }

        public string GetServerURI()
        {
            return this.serverURI;
        }
    }
}
