using System;
using System.Globalization;
using System.IO;

namespace com.garsato.fms.servercache.proxy
{
    /// <summary>
    /// Client side policy management and direction for accessing
    /// FMS resources. Usually instantiated once and used by multiple threads.
    /// <para>
    /// Access to files of any size.
    /// </para>
    /// </summary>
    public interface InterfaceFSCStreamIO
    {
        /// <summary>
        /// Sets the target locale for responses from the FSC server(s)
        /// </summary>
        /// <param name="locale"></param>
        void SetLocale(System.Globalization.CultureInfo locale);

        /// <summary>
        /// Initialize FSC components. <para>Called early in the program.</para>
        /// </summary>
        /// <returns>empty list if failure or an error occurs.</returns>
        /// <param name="clientIPAddress">client IP address used by FSC for locality
        ///  computation.</param>
        /// <param name="assignedFSCURIs">a non-empty list of FSC URIs, should be
        ///  extracted from the session ticket bootstrap_urls; i.e. assigned FSC.</param>
        /// <param name="bootstrapFSCURIs">a list of FSC URIs which are already known and
        ///  preferred; i.e. alternate FSC.</param>
        string[] Init(string clientIPAddress, string[] assignedFSCURIs, string[] bootstrapFSCURIs);

        /// <summary>
        /// Upload stream content to FSC.
        /// </summary>
        /// <returns>volume UID if no error</returns>
        /// <param name="policy">FSC policy</param>
        /// <param name="fscServerURIs">FSC server list in failover order</param>
        /// <param name="urlEncodedTicket">uploaded file ticket URL encoded;
        ///  must contain user write credential.</param>
        /// <param name="uploadStream">contents from read from this stream</param>
        /// <param name="streamLength">length of content form upload stream</param>
        string Upload(string policy, string[] fscServerURIs, string urlEncodedTicket,
            Stream uploadStream, Int64 streamLength);

        /// <summary>
        /// Rollback the upload of a file.
        /// </summary>
        /// <example>The rule is: either rollback everything after a certain point or
        /// roll back everything.<para>Policies FSCPolicyWholeFileUpload,
        /// FSCPolicyWholeFileDownload will remove all file(s)
        /// pertaining to the volume.</para><para>If volumeUID is null or zero length,
        /// then remove all file(s) of the corresponding local file, specified in the given
        /// ticket.</para>
        /// <para>If volumeUID has a given value, remove all file(s) pertaining to the uploaded volumes
        /// after the given volume. If the uploaded volume is the last uploaded volume then
        /// remove only the last uploaded file.</para></example> 
        /// <param name="fscServerURIs">FSC server list in failover order</param>
        /// <param name="urlEncodedTicket">ticket URL encoded; must contain user
        /// write credential.</param>
        /// <param name="volumeUID">optional volume UID for which all uploaded file(s)
        /// generated after and including this volume shall be removed</param>
        void Rollback(string[] fscServerURIs, string urlEncodedTicket, string volumeUID);

        /// <summary>
        /// Download content from FSC.
        /// </summary>
        /// <param name="policy">FSC policy, for example, FSCPolicyNone FSCPolicyCompression</param>
        /// <param name="fscServerURIs">FSC server list in failover order</param>
        /// <param name="urlEncodedTicket">ticket URL encoded; must contain user write credential.</param>
        /// <param name="downloadStream">stream that receives the downloaded content</param>
        void Download(string policy, string[] fscServerURIs, string urlEncodedTicket,
            Stream downloadStream);
    }
}
