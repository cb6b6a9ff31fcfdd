/*
 * Builds and writes the multipart header that starts each file part. The header is a boundary
 * line, a Content-Disposition form-data line with the part name and filename in quotes, then
 * content-type, charset and transfer-encoding lines and an empty line. The static pieces are
 * encoded as UTF-8 once, and each instance encodes its name and filename in its constructor.
 * FileHeaderLength counts the pieces that SendFileHeader writes, and subclasses add it to their
 * body length, so the two must keep matching.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using System;
    using System.IO;
    using System.Text;

    public abstract class FilePartBase : Part
    {
        private string charset;
        private string contentType;
        public static readonly string crlf = "\r\n";
        public static readonly byte[] crlfBytes = HttpConstants.utf8encoding.GetBytes(crlf);
        public static readonly string formdataContinue1 = "\"; filename=\"";
        public static readonly byte[] formdataContinue1Bytes = HttpConstants.utf8encoding.GetBytes(formdataContinue1);
        /// <summary>
        /// Closes the quoted value and adds the content-type, charset and transfer-encoding lines
        /// from FSCConstants; the trailing crlf crlf is the empty line that separates the part
        /// header from its body.
        /// </summary>
        public static readonly string formdataContinue2 = "\"" + crlf + FSCConstants.CONTENT_TYPE + FSCConstants.DEFAULT_CONTENT_TYPE + FSCConstants.CHARSET + FSCConstants.DEFAULT_CHARSET + crlf + FSCConstants.CONTENT_TRANSFER_ENCODING + FSCConstants.FORM_PART_HEADER_DEFAULT_TRANSFER_ENCODING + crlf + crlf;
        public static readonly byte[] formdataContinue2Bytes = HttpConstants.utf8encoding.GetBytes(formdataContinue2);
        /// <summary>
        /// Multipart puts "--" before the boundary at the start of each part.
        /// </summary>
        public static readonly string formdataStart = "--" + HttpConstants.boundary + crlf + FSCConstants.CONTENT_DISPOSITION + "form-data; filename=\"";
        public static readonly byte[] formdataStartBytes = HttpConstants.utf8encoding.GetBytes(formdataStart);
        private string filename;
        private byte[] filenameBytes;
        private string name;
        private byte[] nameBytes;

        public FilePartBase(string name, string filename, string contentType, string charset)
        {
            this.name = name;
            this.contentType = contentType;
            this.charset = charset;
            // UTF8Encoding.GetBytes throws ArgumentNullException for a null string, so name and
            // filename must not be null.
            this.nameBytes = HttpConstants.utf8encoding.GetBytes(name);
            this.filename = filename;
            this.filenameBytes = HttpConstants.utf8encoding.GetBytes(filename);
        }

        /// <summary>
        /// With name "file" (4 bytes) and filename "a.txt" (5 bytes), the result is formdataStart +
        /// 4 + 13 (for the literal "; filename=") + 5 + the length of formdataContinue2.
        /// </summary>
        public long FileHeaderLength()
        {
            return formdataStartBytes.Length + this.nameBytes.Length + formdataContinue1Bytes.Length + this.filenameBytes.Length + formdataContinue2.Length;
        }

        protected void SendFileHeader(Stream outs)
        {
            if (FSCConstants.Logger.IsDebugEnabled)
            {
                Console.Write(formdataStart + this.name + formdataContinue1 + this.filename + formdataContinue2);
            }
            outs.Write(formdataStartBytes, 0, formdataStartBytes.Length);
            outs.Write(this.nameBytes, 0, this.nameBytes.Length);
            outs.Write(formdataContinue1Bytes, 0, formdataContinue1Bytes.Length);
            outs.Write(this.filenameBytes, 0, this.filenameBytes.Length);
            outs.Write(formdataContinue2Bytes, 0, formdataContinue2Bytes.Length);
        }

        public string Charset
        {
            get
            {
                return this.charset;
            }
            set
            {
                this.charset = value;
            }
        }

        public string ContentType
        {
            get
            {
                return this.contentType;
            }
            set
            {
                this.contentType = value;
            }
        }

        public string Filename
        {
            get
            {
                return this.filename;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
        }
    }
}
