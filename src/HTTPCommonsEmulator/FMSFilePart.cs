namespace com.garsato.fms.servercache.proxy.HTTPCommonsEmulator
{
    using System;
    using System.IO;

    /// <summary>
    /// Streams a file as a multipart part, reports progress at most once per status interval, and
    /// turns a refused report into a "User Cancel" IOException.
    /// </summary>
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
        protected long progressCurrentFile = 1L;
        protected long statusMsIntreval = 250L;

        public FMSFilePart(string name, System.IO.FileInfo file, string contentType, string charset) : base(name, new FilePartSource(file), contentType, charset)
        {
            this.fileToUpload = file;
        }

        /// <summary>
        /// The header plus file length is computed once and cached. A file that changes size
        /// afterwards will not match the declared length.
        /// </summary>
        public override long LengthOfData()
        {
            if (this.dataLength == null)
            {
                long num2 = base.FileHeaderLength();
                long length = GetSource().Length;
                if (FSCConstants.Logger.IsDebugEnabled)
                {
                    Console.WriteLine("File filename = " + GetSource().Filename + ", header length = " + num2 + ", file length = " + length);
                }
                this.dataLength = new Long(GetSource().Length + base.FileHeaderLength());
            }
            return this.dataLength.value;
        }

        /// <summary>
        /// statusMs sets the minimum number of milliseconds between progress reports, 250 by
        /// default.
        /// </summary>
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
            // Even an empty part reports once, so the caller can still cancel and see the file
            // counter advance.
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
                long data = 0L;
                DateTime now = DateTime.Now;
                DateTime time2 = now.AddMilliseconds((double) this.statusMsIntreval);
                byte[] buffer = new byte[BUFF_SIZE];
                Stream stream = this.GetSource().CreateInputStream();
                try
                {
                    int num2;
                    // Read never returns a negative value, so the byte count compared to the file
                    // length is what ends the loop.
                    while (((num2 = stream.Read(buffer, 0, buffer.Length)) >= 0) && (data < this.fileToUpload.Length))
                    {
                        if ((this.progressInd != null) && (DateTime.Now >= time2))
                        {
                            if (!this.progressInd.ReportProgress(this.clientObj, this.progressMsg, data, this.dataLength.value, this.progressCurrentFile, this.progressTotalFiles))
                            {
                                IOException exception2 = new IOException("User Cancel", this.cancelEx);
                                throw exception2;
                            }
                            time2 = DateTime.Now.AddMilliseconds((double) this.statusMsIntreval);
                        }
                        if (FSCConstants.Logger.IsDebugEnabled)
                        {
                            Console.Write("<file size = " + num2 + ">");
                        }
                        outs.Write(buffer, 0, num2);
                        data += num2;
                    }
                    // A final report with the byte count is always made after the loop, so the
                    // indicator sees the last progress value.
                    if ((this.progressInd != null) && !this.progressInd.ReportProgress(this.clientObj, this.progressMsg, data, this.dataLength.value, this.progressCurrentFile, this.progressTotalFiles))
                    {
                        IOException exception3 = new IOException("User Cancel", this.cancelEx);
                        throw exception3;
                    }
                }
                finally
                {
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
            }
        }
    }
}
