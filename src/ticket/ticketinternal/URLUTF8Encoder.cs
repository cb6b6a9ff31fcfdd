using System;

namespace com.garsato.fms.ticket.ticketinternal
{
    public class URLUTF8Encoder
    {
        private URLUTF8Encoder()
        {
        }

        /// <summary>
        /// URL-decodes text whose escapes are UTF-8 bytes; '+' stands for a space.
        /// </summary>
        public static String Decode(String s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }
    }
}
