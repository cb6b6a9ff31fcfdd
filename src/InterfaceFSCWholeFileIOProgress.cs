using System;

namespace com.garsato.fms.servercache.proxy
{
    /// <summary>
    /// Client program callback to monitor progress and
    /// allow client to cancel or resume.
    /// </summary>
    public interface InterfaceFSCWholeFileIOProgress
    {
        /// <summary>
        /// Client program callback to monitor progress and allow client to
        /// cancel or resume.
        /// </summary>
        /// <returns>true if program wishes to continue, false to cancel,
        ///  null or false to not report progress.</returns>
        /// <param name="clientObject">Client specific object passed to the protocol manager.</param>
        /// <param name="fileName">full or path-relative file name</param>
        /// <param name="bytesDownloaded">current running total</param>
        /// <param name="totalBytes">grand total number of bytes to download</param>
        /// <param name="currentFile">1-based index of current file to download</param>
        /// <param name="totalFiles">number of files to download</param>
        bool ReportProgress(Object clientObject, String fileName,
            Int64 bytesDownloaded, Int64 totalBytes, Int64 currentFile, Int64 totalFiles);
    }
}
