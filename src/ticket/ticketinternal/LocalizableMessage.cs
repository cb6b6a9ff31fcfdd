/*
 * Builds raw localizable messages and takes them apart again: PlaceMsgParams appends each
 * parameter after the text id behind a separator, and GetTextId and GetParams split the raw text
 * on that separator.
 */
using System;

namespace com.garsato.fms.ticket.ticketinternal
{
    /// <summary>
    /// A raw localizable message is its text id followed by each parameter, joined by '|', e.g.
    /// "ALL_SERVERS_FAILED_1|http://a,http://b".
    /// </summary>
    public class LocalizableMessage
    {
        public static readonly char SEPARATOR = '|';

        private LocalizableMessage()
        {
        }

        public static String PlaceMsgParams(String textId, params String[] msgParams)
        {
            String raw = textId;
            foreach (String param in msgParams)
            {
                raw = raw + SEPARATOR + param;
            }
            return raw;
        }

        public static String GetTextId(String rawMessage)
        {
            // A message with no separator gives the whole text as its id.
            return rawMessage.Split(SEPARATOR)[0];
        }

        public static String[] GetParams(String rawMessage)
        {
            String[] parts = rawMessage.Split(SEPARATOR);
            String[] msgParams = new String[parts.Length - 1];
            Array.Copy(parts, 1, msgParams, 0, msgParams.Length);
            return msgParams;
        }
    }
}
