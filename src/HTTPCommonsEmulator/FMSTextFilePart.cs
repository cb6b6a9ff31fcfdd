namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using System;
    using System.IO;

    /// <summary>
    /// Sends a text file re-encoded and with its line endings rewritten, so the bytes sent differ
    /// from the size of the file on disk.
    /// </summary>
    public class FMSTextFilePart : FMSFilePart
    {
        private static int BUFF_SIZE = 0x4000;
        protected string destEncoding;
        protected string destLineTerm;
        protected Long dataLength;
        protected string srcEncoding;

        public FMSTextFilePart(string name, System.IO.FileInfo file, string contentType, string charset) : base(name, file, contentType, charset)
        {
            this.fileToUpload = file;
        }

        /// <summary>
        /// Computes the length by running the whole file through an encoder with no output stream
        /// and counting the bytes it would produce, plus the part header, so the file is read twice
        /// in all. The result is cached.
        /// </summary>
        public override long LengthOfData()
        {
            if (this.dataLength == null)
            {
                byte[] buffer = new byte[BUFF_SIZE];
                FMSEncodingStream stream = null;
                FileStream stream2 = null;
                bool complete = false;
                try
                {
                    try
                    {
                        int num;
                        stream = new FMSEncodingStream(null, this.srcEncoding, this.destEncoding, this.destLineTerm);
                        stream2 = new FileStream(this.fileToUpload.FullName, FileMode.Open, FileAccess.Read);
                        while ((num = stream2.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            stream.Write(buffer, 0, num);
                        }
                        complete = true;
                    }
                    catch (IOException exception)
                    {
                        Console.WriteLine(exception.Message);
                        Console.WriteLine(exception.StackTrace);
                        throw exception;
                    }
                }
                finally
                {
                    // Only a complete read is cached, so after a failure a later call, such as the
                    // request's retry, reads the file again.
                    if (complete && (stream != null))
                    {
                        stream.Flush();
                        this.dataLength = new Long(stream.DestBytes + base.FileHeaderLength());
                    }
                    else if (complete)
                    {
                        this.dataLength = new Long(0L);
                    }
                    if (stream2 != null)
                    {
                        stream2.Close();
                    }
                }
            }
            return this.dataLength.value;
        }

        /// <summary>
        /// Must be called before LengthOfData or SendData, because both build their encoder from
        /// these values.
        /// </summary>
        public void SetEncodingInfo(string sourceEncoding, string destinationEncoding, string destinationLineTerm)
        {
            this.srcEncoding = sourceEncoding;
            this.destEncoding = destinationEncoding;
            this.destLineTerm = destinationLineTerm;
        }

        public override void SendData(Stream outs)
        {
            base.SendFileHeader(outs);
            if (this.LengthOfData() == 0L)
            {
                if ((this.progressInd != null) && !this.progressInd.ReportProgress(this.clientObj, this.progressMsg, 0L, this.dataLength.value, this.progressCurrentFile, this.progressTotalFiles))
                {
                    IOException exception = new IOException("User Cancel", this.cancelEx);
                    throw exception;
                }
            }
            else
            {
                byte[] buffer = new byte[BUFF_SIZE];
                FMSEncodingStream stream = null;
                Stream stream2 = null;
                long destBytes = 0L;
                DateTime now = DateTime.Now;
                DateTime time2 = now.AddMilliseconds((double) this.statusMsIntreval);
                try
                {
                    stream = new FMSEncodingStream(outs, this.srcEncoding, this.destEncoding, this.destLineTerm);
                    stream2 = new FileStream(this.fileToUpload.FullName, FileMode.Open, FileAccess.Read);
                    int num3;
                    while ((num3 = stream2.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if ((this.progressInd != null) && (DateTime.Now >= time2))
                        {
                            if (!this.progressInd.ReportProgress(this.clientObj, this.progressMsg, destBytes, this.dataLength.value, this.progressCurrentFile, this.progressTotalFiles))
                            {
                                IOException exception = new IOException("User Cancel", this.cancelEx);
                                throw exception;
                            }
                            time2 = DateTime.Now.AddMilliseconds((double) this.statusMsIntreval);
                        }
                        stream.Write(buffer, 0, num3);
                        destBytes = stream.DestBytes;
                    }
                    // The flush pushes out any buffered converted bytes, so the final count
                    // matches the length computed in advance.
                    stream.Flush();
                    destBytes = stream.DestBytes;
                    if ((this.progressInd != null) && !this.progressInd.ReportProgress(this.clientObj, this.progressMsg, destBytes, this.dataLength.value, this.progressCurrentFile, this.progressTotalFiles))
                    {
                        IOException exception2 = new IOException("User Cancel", this.cancelEx);
                        throw exception2;
                    }
                }
                finally
                {
                    if (stream2 != null)
                    {
                        stream2.Close();
                    }
                }
            }
        }
    }
}
