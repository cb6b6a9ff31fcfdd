/*
 * Marks a ticket whose version field is V100; it adds nothing to FMSTicketV1's field reading.
 */
using System;

namespace com.garsato.fms.ticket
{
    public class FMSTicketV100 : FMSTicketV1
    {
        public static readonly String VERSION = "V100";

        public FMSTicketV100(String[] ticketFields)
            : base(ticketFields)
        {
        }
    }
}
