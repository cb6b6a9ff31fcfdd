/*
 * Encodes one named text value as a multipart/form-data section and reports its exact byte size
 * for MultipartPostMethod's Content-Length. The constructor converts the name and value to UTF-8
 * once. SendData writes the fixed header prefix, the name, the fixed header suffix, the value and
 * a CRLF, and LengthOfData adds up the same five byte arrays and caches the total.
 */
using System;
using System.IO;
using System.Text;


namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    public class StringPart : Part
    {
        /// <summary>
        /// Null until LengthOfData first runs; the cached total stays valid because name and value
        /// cannot change after construction.
        /// </summary>
        private Long dataLength = null;
        private String name;
        private String value;
        private byte[] nameBytes;
        private byte[] valueBytes;

        public static readonly UTF8Encoding utf8encoding = new UTF8Encoding();

        public static readonly String crlf = "\r\n";
        public static readonly byte[] crlfBytes = utf8encoding.GetBytes(crlf);

        /// <summary>
        /// The boundary line, followed by the disposition header up to the opening quote; the
        /// part's name is written between this and formdataContinue.
        /// </summary>
        public static readonly String formdataStart = "--" + HttpConstants.boundary + "\r\n"
                                                     + FSCConstants.CONTENT_DISPOSITION
                                                     + "form-data; filename=\"";
        public static readonly byte[] formdataStartBytes = utf8encoding.GetBytes(formdataStart);

        /// <summary>
        /// Closes the quote, then adds the content-type, charset and transfer-encoding header lines
        /// and the blank line that separates the headers from the value.
        /// </summary>
        public static readonly String formdataContinue = "\"" + crlf
                                          + FSCConstants.CONTENT_TYPE + FSCConstants.FORM_PART_HEADER_DEFAULT_CONTENT_TYPE
                                                + FSCConstants.CHARSET + FSCConstants.FORM_PART_HEADER_DEFAULT_CHARSET + crlf
                                          + FSCConstants.CONTENT_TRANSFER_ENCODING + FSCConstants.FORM_PART_HEADER_DEFAULT_TRANSFER_ENCODING + crlf
                                                + crlf;
        public static readonly byte[] formdataContinueBytes = utf8encoding.GetBytes(formdataContinue);

        public String Name
        {
            get
            {
                return name;
            }
        }

        public String Value
        {
            get
            {
                return value;
            }
        }

        public StringPart(String name, String value)
        {
            this.name = name;
            this.value = value;
            // Lengths are counted in encoded bytes, not characters: a value of "é" is one
            // character but two bytes. A null name or value makes GetBytes throw here.
            nameBytes = utf8encoding.GetBytes(name);
            valueBytes = utf8encoding.GetBytes(value);
        }

        /// <summary>
        /// Writes from the stored arrays, so calling it again for a resent request produces
        /// identical output.
        /// </summary>
        public override void SendData(Stream outs)
        {
            if (FSCConstants.Logger.IsDebugEnabled)
                Console.Write(formdataStart + name + formdataContinue + value + crlf);

            /* { formdataStart + name + "\"" + crlf 
                + CONTENT_TYPE + FORM_PART_HEADER_DEFAULT_CONTENT_TYPE + CHARSET + FORM_PART_HEADER_DEFAULT_CHARSET + crlf
                + CONTENT_TRANSFER_ENCODING + FORM_PART_HEADER_DEFAULT_TRANSFER_ENCODING + crlf
                + crlf + value + crlf} */
            outs.Write(formdataStartBytes, 0, formdataStartBytes.Length);
            outs.Write(nameBytes, 0, nameBytes.Length);
            outs.Write(formdataContinueBytes, 0, formdataContinueBytes.Length);
            outs.Write(valueBytes, 0, valueBytes.Length);
            outs.Write(crlfBytes, 0, crlfBytes.Length);
        }

        public override Int64 LengthOfData()
        {
            // Example: a 40-byte prefix, a 4-byte name, a 90-byte suffix and a 5-byte value give a
            // cached total of 40 + 4 + 90 + 5 + 2 = 141.
            if (dataLength == null)
            {
                dataLength = new Long(formdataStartBytes.Length
                    + nameBytes.Length
                    + formdataContinueBytes.Length
                    + valueBytes.Length
                    + crlfBytes.Length);

                if (FSCConstants.Logger.IsDebugEnabled)
                    Console.WriteLine("Part " + name + " length = " + dataLength.value);
            }

            return dataLength.value;
        }

    }
}
