/*
 * Sends a file as one multipart part: FilePartBase writes the part header, then the file bytes are
 * copied in BuffSize chunks. If an indicator was set, progress is reported at most about once per
 * interval and once more at the end. LengthOfData computes header length plus file length once and
 * caches it, and SendData uses that value as the progress total. SetProgressIndicator has to run
 * before SendData for any report to happen. When ReportProgress returns false, the send stops with
 * an IOException that wraps cancelEx.
 */
namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using System;
    using System.IO;

    public class FMSFilePart : FilePart
    {
        private static readonly int BUFF_SIZE = FSCConstants.BuffSize;
        protected FSCException cancelEx;
        protected object clientObj;
        private Long dataLength;
        protected System.IO.FileInfo fileToUpload;
        protected InterfaceFSCWholeFileIOProgress progressInd;
        protected string progressMsg;
        protected long progressTotalFiles;
        /// <summary>
        /// Defaults are file 1 of the total and a 250 ms gap between progress reports.
        /// </summary>
        protected long progressCurrentFile = 1L;
        protected long statusMsIntreval = 250L;

        public FMSFilePart(string name, System.IO.FileInfo file, string contentType, string charset) : base(name, new FilePartSource(file), contentType, charset)
        {
            this.fileToUpload = file;
        }

        /// <summary>
        /// The Long wrapper lets null mean not yet computed. For a 1000-byte file with a 180-byte
        /// header the cached result is 1180.
        /// </summary>
        public override long LengthOfData()
        {
            if (this.dataLength == null)
            {
                long headerLength = base.FileHeaderLength();
                long fileLength = GetSource().Length;
                if (FSCConstants.Logger.IsDebugEnabled)
                {
                    Console.WriteLine("File filename = " + GetSource().Filename + ", header length = " + headerLength + ", file length = " + fileLength);
                }
                this.dataLength = new Long(fileLength + headerLength);
            }
            return this.dataLength.value;
        }

        public void SetProgressIndicator(InterfaceFSCWholeFileIOProgress progressIndicator, object clientObject, string progressMessage, long statusMs, long progressCurrentFile, long progressTotalFiles, FSCException cancelException)
        {
            this.progressInd = progressIndicator;
            this.clientObj = clientObject;
            this.progressMsg = progressMessage;
            this.statusMsIntreval = statusMs;
            this.cancelEx = cancelException;
            this.progressCurrentFile = progressCurrentFile;
            this.progressTotalFiles = progressTotalFiles;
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
                long bytesSent = 0L;
                // The first timed report comes no sooner than one interval after sending starts.
                DateTime nextReport = DateTime.Now.AddMilliseconds(this.statusMsIntreval);
                byte[] buffer = new byte[BUFF_SIZE];
                Stream stream = this.GetSource().CreateInputStream();
                try
                {
                    int count;
                    // The loop ends once bytesSent reaches the file length that fileToUpload
                    // reports.
                    while (((count = stream.Read(buffer, 0, buffer.Length)) >= 0) && (bytesSent < this.fileToUpload.Length))
                    {
                        if ((this.progressInd != null) && (DateTime.Now >= nextReport))
                        {
                            // bytesSent counts only file bytes, while dataLength includes the
                            // header, so for the 1180 example the last report reads 1000 of 1180.
                            if (!this.progressInd.ReportProgress(this.clientObj, this.progressMsg, bytesSent, this.dataLength.value, this.progressCurrentFile, this.progressTotalFiles))
                            {
                                throw new IOException("User Cancel", this.cancelEx);
                            }
                            nextReport = DateTime.Now.AddMilliseconds(this.statusMsIntreval);
                        }
                        if (FSCConstants.Logger.IsDebugEnabled)
                        {
                            Console.Write("<file size = " + count + ">");
                        }
                        outs.Write(buffer, 0, count);
                        bytesSent += count;
                    }
                    // This final report gives the caller the finished count even when the last
                    // chunk came before the next timed report.
                    if ((this.progressInd != null) && !this.progressInd.ReportProgress(this.clientObj, this.progressMsg, bytesSent, this.dataLength.value, this.progressCurrentFile, this.progressTotalFiles))
                    {
                        throw new IOException("User Cancel", this.cancelEx);
                    }
                }
                finally
                {
                    // The finally block closes the input stream even when a cancel exception is
                    // thrown.
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
            }
        }
    }
}
