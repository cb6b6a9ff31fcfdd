using System;

namespace com.garsato.fms.servercache.proxy
{
    /// <summary>
    /// Whole-file upload, download, rollback and transfer between local paths and FSC servers, with
    /// optional progress reporting and cancellation.
    /// </summary>
    public interface InterfaceFSCWholeFileIO
    {
        /// <summary>
        /// Sets the target locale for responses from the FSC server(s)
        /// </summary>
        /// <param name="locale"></param>
        void SetLocale(System.Globalization.CultureInfo locale);

        /// <summary>
        /// Initialize FSC components. Called early in the program.
        /// </summary>
        /// <param name="clientIPAddress">client IP address used by FSC for locality computation.</param>
        /// <param name="assignedFSCURIs">a non-empty list of FSC URIs, should be extracted from the session ticket bootstrap_urls;
        /// i.e. assigned FSC.</param>
        /// <param name="bootstrapFSCURIs">a list of FSC URIs which are already known and preferred; i.e. alternate FSC.</param>
        /// <returns>empty list if no error.</returns>
        string[] Init(string clientIPAddress, string[] assignedFSCURIs, string[] bootstrapFSCURIs);

        /// <summary>
        /// Upload files to FSC, to the FMS home directory.
        /// </summary>
        /// <param name="policy">FSC policy, for example, FSCPolicyNone, FSCPolicyCompression</param>
        /// <param name="progressIndicator">Interface to client program for progress status reporter and cancellation;
        /// may be null to indicate no progress and no cancellation needed.</param>
        /// <param name="clientObject">Client object relayed in progress indicator callbacks</param>
        /// <param name="fscServerURIs">fSC server list in failover order</param>
        /// <param name="urlEncodedTicket">ticket URL encoded; must contain user write credential.</param>
        /// <param name="fullPathToFile">fully qualified path</param>
        /// <param name="textEncoding">Text (not binary) interpretation of file contents; only relevant for compression.</param>
        /// <returns>volume UID</returns>
        string Upload(string policy, InterfaceFSCWholeFileIOProgress progressIndicator, object clientObject,
            string[] fscServerURIs, string urlEncodedTicket, string fullPathToFile, String  textEncoding);

        /// <summary>
        /// Upload files to FSC, to the FMS home directory.
        /// </summary>
        /// <param name="policy">** FSC policy, FSCPolicyNone, FSCPolicyCompression</param>
        /// <param name="progressIndicator">** Interface to client program for progress status reporter and cancellation;
        /// may be null to indicate no progress and no cancellation needed.</param>
        /// <param name="clientObject">** Client object relayed in progress indicator callbacks</param>
        /// <param name="fscServerURIs">fSC server list in failover order</param>
        /// <param name="urlEncodedTickets">the tickets should contain the user's write credential; one ticket or a one-to-one mapping of fullPathToFiles</param>
        /// <param name="fullPathToFiles">** array of fully qualified client paths to files</param>
        /// <param name="textEncoding">Text (not binary) interpretation of file contents; only relevant for compression.</param>
        /// <returns>volume UID</returns>
        string [] Upload(string policy, InterfaceFSCWholeFileIOProgress progressIndicator, object clientObject,
            string[] fscServerURIs, string[] urlEncodedTickets, string[] fullPathToFiles, String textEncoding);

        /// <summary>
        /// Rollback the upload of a file.
        /// </summary>
        /// <param name="fscServerURIs">fSC server list in failover order</param>
        /// <param name="urlEncodedTicket">ticket URL encoded; must contain user write credential.</param>
        /// <param name="volumeUID">optional volume UID for which all uploaded file(s) generated after and
        /// including this volume shall be removed</param>
        void Rollback(string[] fscServerURIs, string urlEncodedTicket, string volumeUID);

        /// <summary>
        /// Rollback the upload of a file.
        /// </summary>
        /// <param name="fscServerURIs">fSC server list in failover order</param>
        /// <param name="urlEncodedTickets">ticket URL encoded; must contain user write credential.</param>
        /// <param name="volumeUIDs">required volume UID for each file for which all uploaded file(s) generated after and
        /// including this volume shall be removed</param>

        void Rollback(string[] fscServerURIs, string[] urlEncodedTickets, string[] volumeUIDs);

        /// <summary>
        /// Download a file from FSC, to the FMS home directory.
        /// </summary>
        /// <param name="policy">FSC policy, for example, FSCPolicyNone FSCPolicyCompression</param>
        /// <param name="progressIndicator">Interface to client program for progress status reporter and cancellation;
        /// may be null to indicate no progress and no cancellation needed.</param>
        /// <param name="clientObject">Client object relayed in progress indicator callbacks</param>
        /// <param name="fscServerURIs">fSC server list in failover order</param>
        /// <param name="urlEncodedTicket">ticket URL encoded; must contain user write credential.</param>
        /// <param name="fullPathToFile">fully qualified path</param>
        /// <param name="textEncoding">Text (not binary) interpretation of file contents; only relevant for compression.</param>
        void Download(string policy, InterfaceFSCWholeFileIOProgress progressIndicator, object clientObject,
            string[] fscServerURIs, string urlEncodedTicket, string fullPathToFile, String textEncoding);

        /// <summary>
        /// Download files from FSC, to the FMS home directory.
        /// </summary>
        /// <param name="policy">FSC policy, for example, FSCPolicyNone FSCPolicyCompression</param>
        /// <param name="progressIndicator">Interface to client program for progress status reporter and cancellation;
        /// may be null to indicate no progress and no cancellation needed.</param>
        /// <param name="clientObject">Client object relayed in progress indicator callbacks</param>
        /// <param name="fscServerURIs">fSC server list in failover order</param>
        /// <param name="urlEncodedTickets">the tickets should contain the user's write credential; one ticket or a one-to-one mapping of fullPathToFiles</param>
        /// <param name="fullPathToFiles">array of fully qualified client paths to files</param>
        /// <param name="textEncoding">Text (not binary) interpretation of file contents; only relevant for compression.</param>
        void Download(string policy, InterfaceFSCWholeFileIOProgress progressIndicator, object clientObject,
            string[] fscServerURIs, string[] urlEncodedTickets, string[] fullPathToFiles, String textEncoding);

        /// <summary>
        /// transfer files (read or write) to and from FSC, to and from the FMS home directory.
        /// </summary>
        /// <param name="policy"> FSC policy, for example, FSCPolicyNone FSCPolicyCompression FSCPolicyWholeFileTransfer</param>
        /// <param name="progressIndicator">Interface to client program for progress status reporter and cancellation;
        /// may be null to indicate no progress and no cancellation needed.</param>
        /// <param name="clientObject">Client object relayed in progress indicator callbacks</param>
        /// <param name="continueOnFail">continue upon a failure</param>
        /// <param name="fscServerURIs">fSC server list in failover order</param>
        /// <param name="urlEncodedReadTickets">the tickets should contain at least user read credential</param>
        /// <param name="urlEncodedWriteTickets">the tickets should contain at least user write credential</param>
        string [] Transfer(string policy, InterfaceFSCWholeFileIOProgress progressIndicator, object clientObject,
            Boolean continueOnFail, string[] fscServerURIs, string[] urlEncodedReadTickets, string[] urlEncodedWriteTickets);
    }
}
