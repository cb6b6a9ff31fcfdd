using System;

namespace com.garsato.fms.ticket
{
    public class FMSV1TicketFactory
    {
        private FMSV1TicketFactory()
        {
        }

        /// <summary>
        /// Reads a ticket, URL-decoding it first when urlEncoded is true. A ticket of unknown
        /// version gives null.
        /// </summary>
        public static FMSTicketV1 GetTicket(String ticket, bool urlEncoded)
        {
            String[] fields = FMSTicketV1.SplitFields(ticket, urlEncoded);
            if (FMSTicketV100.VERSION.Equals(fields[0]))
            {
                return new FMSTicketV100(fields);
            }
            if (FMSTicketF100.VERSION.Equals(fields[0]))
            {
                return new FMSTicketF100(fields);
            }
            return null;
        }
    }
}
