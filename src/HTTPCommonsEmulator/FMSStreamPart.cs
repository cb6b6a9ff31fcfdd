namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using System;
    using System.IO;

    /// <summary>
    /// Streams caller-supplied data of unknown origin. The declared length relies on the length the
    /// caller passes; when none is given (-1), it is what remains of the stream.
    /// </summary>
    public class FMSStreamPart : FilePartBase
    {
        private long filelength;
        private Long datafilelength;
        private System.IO.Stream inStream;

        public FMSStreamPart(string name, string filename, Stream stream, string contentType, string charset) : this(name, filename, stream, contentType, charset, -1L)
        {
        }

        public FMSStreamPart(string name, string filename, Stream stream, string contentType, string charset, long streamfilelength) : base(name, filename, contentType, charset)
        {
            this.filelength = -1L;
            if (stream == null)
            {
                throw new ArgumentException("stream may not be null");
            }
            this.filelength = streamfilelength;
            this.inStream = stream;
        }

        public override long LengthOfData()
        {
            if (this.datafilelength == null)
            {
                long headerLength = base.FileHeaderLength();
                if (FSCConstants.Logger.IsDebugEnabled)
                {
                    Console.WriteLine("File filename = " + this.Filename + ", header filelength = " + headerLength + ", file filelength = " + this.filelength);
                }
                // With the -1 default, SendData sends the rest of the stream, so that is its length.
                long length = (this.filelength < 0L) ? (this.inStream.Length - this.inStream.Position) : this.filelength;
                this.datafilelength = new Long(length + headerLength);
            }
            return this.datafilelength.value;
        }

        public override void SendData(Stream outs)
        {
            base.SendFileHeader(outs);
            byte[] buffer = new byte[FSCConstants.BuffSize];
            int count = 0;
            // Reads until the stream ends. It never checks the declared length and does not close
            // the caller's stream.
            while ((count = this.inStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                outs.Write(buffer, 0, count);
            }
        }
    }
}
