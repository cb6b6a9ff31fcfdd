using System;
using com.garsato.fms.ticket.ticketinternal;

namespace com.garsato.fms.ticket
{
    /// <summary>
    /// A version 1 FMS ticket. Its decoded text is the fields
    /// VERSION;VOLUMEID;MODE;ENCODING;LINETERM;DELETE joined by ';', where missing trailing
    /// fields are empty.
    /// </summary>
    public abstract class FMSTicketV1
    {
        public static readonly char FIELD_SEPARATOR = ';';
        public static readonly String BINARY_MODE = "B";

        protected String[] fields;

        protected FMSTicketV1(String[] ticketFields)
        {
            fields = ticketFields;
        }

        /// <summary>
        /// The field at index, or an empty string when the ticket has fewer fields.
        /// </summary>
        protected String Field(int index)
        {
            return (index < fields.Length) ? fields[index] : "";
        }

        public String ApplicationVersion
        {
            get { return Field(0); }
        }

        public String VolumeID
        {
            get { return Field(1); }
        }

        public bool BinaryFlag
        {
            get { return BINARY_MODE.Equals(Field(2)); }
        }

        /// <summary>
        /// A text ticket names the encoding that its text travels in; an empty encoding means the
        /// text is sent as it is.
        /// </summary>
        public bool IsTextNormalizedForTransport
        {
            get { return !BinaryFlag && (Field(3).Length > 0); }
        }

        public String NormalizedTextEncoding
        {
            get { return Field(3); }
        }

        public String NormalizedTextLineTermination
        {
            get { return Field(4); }
        }

        /// <summary>
        /// The fields of a ticket's text, URL-decoded first when urlEncoded is true.
        /// </summary>
        public static String[] SplitFields(String ticket, bool urlEncoded)
        {
            String text = urlEncoded ? URLUTF8Encoder.Decode(ticket) : ticket;
            return text.Split(FIELD_SEPARATOR);
        }

        /// <summary>
        /// The version field of a URL-encoded ticket, whatever its version, for error messages.
        /// </summary>
        public static String LookAtVersion(String urlEncodedTicket)
        {
            return SplitFields(urlEncodedTicket, true)[0];
        }
    }
}
