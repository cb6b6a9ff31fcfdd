using System;

namespace com.garsato.fms.ticket
{
    /// <summary>
    /// A V100 ticket with a sixth field: "1" marks a read-once volume that is rolled back once it
    /// has been read.
    /// </summary>
    public class FMSTicketF100 : FMSTicketV1
    {
        public static readonly String VERSION = "F100";
        public static readonly String DELETE_FLAG_SET = "1";

        public FMSTicketF100(String[] ticketFields)
            : base(ticketFields)
        {
        }

        public bool DeleteFlag
        {
            get { return DELETE_FLAG_SET.Equals(Field(5)); }
        }
    }
}
