/*
 * Sends a text file after FMSEncodingStream converts its encoding and line terminators, so the
 * bytes on the wire can differ in number from the file size. Both LengthOfData and SendData build
 * their encoder from the fields that SetEncodingInfo sets, so that call has to come first. This
 * class keeps its own dataLength field, separate from the base class's private cache. Progress
 * works as in the base class, but reports count encoded output bytes (DestBytes) against the
 * cached total.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using System;
    using System.IO;

    public class FMSTextFilePart : FMSFilePart
    {
        private static int BUFF_SIZE = FMSEncodingStream.DEFAULT_BUFFER_SIZE;
        protected string destEncoding;
        protected string destLineTerm;
        protected Long dataLength;
        protected string srcEncoding;

        public FMSTextFilePart(string name, System.IO.FileInfo file, string contentType, string charset) : base(name, file, contentType, charset)
        {
            // The base constructor has already stored this same file.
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
                FMSEncodingStream encoder = null;
                FileStream fileStream = null;
                bool complete = false;
                try
                {
                    try
                    {
                        int count;
                        encoder = new FMSEncodingStream(null, this.srcEncoding, this.destEncoding, this.destLineTerm);
                        fileStream = new FileStream(this.fileToUpload.FullName, FileMode.Open, FileAccess.Read);
                        while ((count = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            encoder.Write(buffer, 0, count);
                        }
                        complete = true;
                    }
                    catch (IOException exception)
                    {
                        Console.WriteLine(exception.Message);
                        Console.WriteLine(exception.StackTrace);
                        // The exception is logged and rethrown. complete stays false, so the
                        // finally block caches nothing.
                        throw exception;
                    }
                }
                finally
                {
                    // Only a complete read is cached, so after a failure a later call, such as the
                    // request's retry, reads the file again.
                    if (complete && (encoder != null))
                    {
                        // Flush runs before DestBytes is read so that any output the encoder still
                        // holds is counted.
                        encoder.Flush();
                        this.dataLength = new Long(encoder.DestBytes + base.FileHeaderLength());
                    }
                    else if (complete)
                    {
                        this.dataLength = new Long(0L);
                    }
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }
            }
            return this.dataLength.value;
        }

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
                    throw new IOException("User Cancel", this.cancelEx);
                }
            }
            else
            {
                byte[] buffer = new byte[BUFF_SIZE];
                FMSEncodingStream encoder = null;
                Stream fileStream = null;
                long destBytes = 0L;
                // The first timed report comes no sooner than one interval after sending starts.
                DateTime nextReport = DateTime.Now.AddMilliseconds(this.statusMsIntreval);
                try
                {
                    // This encoder writes into outs, where the counting pass in LengthOfData had
                    // no output.
                    encoder = new FMSEncodingStream(outs, this.srcEncoding, this.destEncoding, this.destLineTerm);
                    fileStream = new FileStream(this.fileToUpload.FullName, FileMode.Open, FileAccess.Read);
                    int count;
                    while ((count = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if ((this.progressInd != null) && (DateTime.Now >= nextReport))
                        {
                            if (!this.progressInd.ReportProgress(this.clientObj, this.progressMsg, destBytes, this.dataLength.value, this.progressCurrentFile, this.progressTotalFiles))
                            {
                                throw new IOException("User Cancel", this.cancelEx);
                            }
                            nextReport = DateTime.Now.AddMilliseconds(this.statusMsIntreval);
                        }
                        encoder.Write(buffer, 0, count);
                        // Reports show the encoded bytes written so far, not the file bytes read.
                        destBytes = encoder.DestBytes;
                    }
                    // Flushing before the final DestBytes read makes the final report include
                    // whatever Flush writes.
                    encoder.Flush();
                    destBytes = encoder.DestBytes;
                    if ((this.progressInd != null) && !this.progressInd.ReportProgress(this.clientObj, this.progressMsg, destBytes, this.dataLength.value, this.progressCurrentFile, this.progressTotalFiles))
                    {
                        throw new IOException("User Cancel", this.cancelEx);
                    }
                }
                finally
                {
                    // Only the file stream is closed here; the encoder is flushed above but not
                    // closed.
                    if (fileStream != null)
                    {
                        fileStream.Close();
                    }
                }
            }
        }
    }
}
