using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.IO;
using log4net;

using com.garsato.fms.ticket.ticketinternal;
using com.garsato.fms.servercache.proxy.HTTPCommonsEmulator;

using com.garsato.fms.ticket;

namespace com.garsato.fms.servercache.proxy
{
    /**
     * Implementation of @link InterfaceFSCWholeFileIO and @link InterfaceFSCStreamIO which uses an HTTP client
     * to exchange information with a FSC.
     *
     */
    public class CommonsFSCWholeFileIOImpl : InterfaceFSCWholeFileIO, InterfaceFSCStreamIO
	{
        /// <summary>
        /// Every validation failure in this class passes this text to the single-string
        /// ArgumentNullException constructor, which takes its argument as the parameter name. So
        /// length mismatches and empty arrays are also reported as ArgumentNullException, with this
        /// text as ParamName rather than as the message.
        /// </summary>
        private static readonly string ARGUMENT_ERROR            = "a required argument was null or array arguments were not symmetric";
        /// <summary>
        /// Used for the same ArgumentNullException form as ARGUMENT_ERROR whenever a non-null
        /// policy has a length other than POLICY_ARGUMENT_LENGTH.
        /// </summary>
        private static readonly string POLICY_ARGUMENT_ERROR     = "the policy argument was specified, but was not 3 characters long";
        /// <summary>
        /// A non-null policy must be exactly this many characters. Null is allowed everywhere and
        /// means no policy header is sent; a two- or four-character policy is rejected before any
        /// request is made.
        /// </summary>
        private static readonly int POLICY_ARGUMENT_LENGTH       = 3;

        /// <summary>
        /// 7 * 24 * 60 * 60 * 1000 = 604,800,000 ms, which fits in an int (maximum 2,147,483,647).
        /// A longer span in milliseconds, beyond about 24.8 days, would overflow this int
        /// expression.
        /// </summary>
        public static readonly int DEFAULT_TIMEOUT_MS            = 7 * 24 * 60 * 60 * 1000; // 7 days
        /// <summary>
        /// 5 * 60 * 1000 = 300,000 ms, the default applied to each client's read/write timeout.
        /// </summary>
        public static readonly int DEFAULT_READ_WRITE_TIMEOUT_MS = 5 * 60 * 1000;           // 5 minutes

        /// <summary>
        /// Rebuilt by InitAgent on every construction and added to every request, so all instances
        /// send the agent string of whichever instance was constructed last.
        /// </summary>
        private static           HTTPCommonsEmulator.Header USER_AGENT; // default value, may be overridden

        /// <summary>
        /// Minimum spacing between progress reports: the download loop compares DateTime.Now
        /// against a deadline pushed forward by this many milliseconds after each report, and
        /// upload parts receive it through statusMs.
        /// </summary>
        private static readonly long DEFAULT_STATUS_INTERVAL     = 250; // ms

        /// <summary>
        /// Size of the byte buffer for reading download bodies; each Read call returns at most this
        /// many bytes.
        /// </summary>
        private static readonly int BUFF_SIZE = FSCConstants.BuffSize; // read buffer size

        /// <summary>
        /// When true, each rollback ticket that has a volume ID is preceded by a volume-ID form
        /// parameter. That changes how many parameters each ticket adds, which SingleServerRollback
        /// tracks in mapIndex.
        /// </summary>
        private static bool SEND_VOLUMEIDS_WITH_ROLLBACK         = true;

        /// <summary>
        /// Set only by SetLocale, which replaces null with CultureInfo.CurrentCulture, and read
        /// only to build the localizer.
        /// </summary>
        private CultureInfo locale;

        // The override TimeoutMS and ReadWriteTimeoutMS properties default to these
        private int m_timeout_ms = DEFAULT_TIMEOUT_MS;
        /// <summary>
        /// Copied onto each new HttpClient just before a request is sent, so a change affects the
        /// next request and not one already running.
        /// </summary>
        public int TimeoutMS
        {
            get
            {
                return m_timeout_ms;
            }
            set
            {
                m_timeout_ms = value;
            }
        }
        
        /// <summary>
        /// Backing field for ReadWriteTimeoutMS, starting at DEFAULT_READ_WRITE_TIMEOUT_MS.
        /// </summary>
        private int m_read_write_timeout_ms = DEFAULT_READ_WRITE_TIMEOUT_MS;
        /// <summary>
        /// Applied the same way as TimeoutMS: each single-server method and SimpleGET copy it onto
        /// their client before executing.
        /// </summary>
        public int ReadWriteTimeoutMS
        {
            get
            {
                return m_read_write_timeout_ms;
            }
            set
            {
                m_read_write_timeout_ms = value;
            }
        }

        /// <summary>
        /// The FSCs Init reports as assigned. In direct assignment it refers to the caller's array
        /// itself (arrays are assigned by reference); after a failed bootstrap it is null.
        /// </summary>
        private string[] assignedFSCs;
        /// <summary>
        /// The bootstrap URIs from the latest Init call that reached an init path; like
        /// assignedFSCs it refers to the caller's array.
        /// </summary>
        private string[] bootstrapFSCs;
        /// <summary>
        /// The failover ring used whenever an operation gets a null server array. Init builds it as
        /// a new array with assigned FSCs first and bootstrap FSCs after, so later changes to the
        /// caller's arrays do not reach it.
        /// </summary>
        private string[] allFSCs;
        private string agent;
        private readonly string parentAgent;
        /// <summary>
        /// Builds the User-Agent value, appending the trimmed parentAgent after a space when it is
        /// set, and stores the header in the static USER_AGENT field that every request here adds.
        /// </summary>
        private void InitAgent()
        {
            if (parentAgent != null)
            {
                agent = FSCNetClientProxyInfo.GetUserAgent() + " " + parentAgent.Trim();
            }
            else
            {
                agent = FSCNetClientProxyInfo.GetUserAgent();
            }
            USER_AGENT = new HTTPCommonsEmulator.Header(FSCConstants.HTTP_REQ_USER_AGENT, agent);
        }
        /// <summary>
        /// Chains to the logging-disabled constructor, which already builds the agent and sets the
        /// localizer; the body repeats both steps with the same inputs.
        /// </summary>
        public CommonsFSCWholeFileIOImpl() : this(false)
        {
            InitAgent();
            HttpConstants.Localizer = localizer; 
        }	   

        /// <summary>
        /// Field initializers run before any constructor body, so this null-locale LocaleMessage
        /// exists by the time the constructors hand it to HttpConstants.Localizer. SetLocale
        /// replaces it later.
        /// </summary>
        private LocaleMessage localizer = new LocaleMessage(null);

        /// <summary>
        /// Starts at DEFAULT_STATUS_INTERVAL and is read by the upload parts and the download
        /// progress loop.
        /// </summary>
        private long statusMs = DEFAULT_STATUS_INTERVAL;

        /// <summary>
        /// -1 until Init succeeds or falls back; each init path sets it to 0, and GetNext moves it
        /// on after failures. Its value persists between calls, so a later operation starts at the
        /// last server it moved to, not at position 0.
        /// </summary>
        private int activeAllFSC = -1;

        /**
        *
        * @param enableLogging true to enable, false to disable
        */
        public CommonsFSCWholeFileIOImpl(bool enableLogging)
        {
            // Sets the shared user agent and points the static HttpConstants.Localizer at this
            // instance's localizer.
            InitAgent();
            HttpConstants.Localizer = localizer; 
            // A static flag on FSCConstants, so the latest constructed instance turns logging on
            // or off for every instance.
            FSCConstants.LoggingIsEnabled = enableLogging;
        }

        /// <summary>
        /// Initializes the object with the URIs of the nearest FSCs.  Can be called multiple times
        /// as needed.
        /// </summary>
        /// <param name="clientIPAddress">The client IP address to be used for FSC assignment</param>
        /// <param name="assignedFSCURIs">array of FSC servers assigned to this client, empty or null if not known</param>
        /// <param name="bootstrapFSCURIs">to be used for to discovered local FSCs installed on this client, empty or null if not known</param>
        /// <returns>the order of the FSCs to use, including the bootstrap FSCs; localized text included</returns>
        /// <exception cref="System.ArgumentNullException">System.ArgumentNullException: assignedFSCURIs and bootstrapFSCURIs are both empty or null</exception>
        /// <exception cref="FSCException">if no FSC assignments are found for this client IP address</exception>
        /// <exception cref="FSCException">if the bootstrap FSC URIs are not able to provide FSC assignments for the client IP address</exception>      
        public string[] Init(string clientIPAddress, string[] assignedFSCURIs, string[] bootstrapFSCURIs)
        {
            // GetNext and GetActiveFSCIndex lock the same object, so re-initializing cannot
            // interleave with their reads and updates of allFSCs and activeAllFSC.
            lock (this)
            {
                // A non-empty assigned list always wins; bootstrap URIs passed with it are kept
                // only as failover entries and are not asked for assignments.
                if((assignedFSCURIs != null) && (assignedFSCURIs.Length > 0))
                {
                    return InitViaDirectAssignment(clientIPAddress, assignedFSCURIs, bootstrapFSCURIs);
                }
                else if((bootstrapFSCURIs != null) && (bootstrapFSCURIs.Length > 0))
                {
                    return InitViaBootstrap(clientIPAddress, bootstrapFSCURIs);
                }
                else
                {
                    // Reached when both arrays are null or empty; no field is changed in that
                    // case.
                    throw new System.ArgumentNullException(ARGUMENT_ERROR);
                }
            }
        }

        /// <summary>
        /// Takes the given FSCs as final without contacting any server, records both lists, builds
        /// allFSCs and resets the active index; it never throws for the lists themselves.
        /// </summary>
        private string[] InitViaDirectAssignment(string clientIPAddress, string[] assignedFSCURIs, string[] bootstrapFSCURIs)
        {
            assignedFSCs            = assignedFSCURIs;
            bootstrapFSCs           = bootstrapFSCURIs; // ...because sometimes direct assigned FSCs FAIL!
            if((bootstrapFSCURIs != null) && (bootstrapFSCURIs.Length > 0))
            {
                // Example: assigned [A, B] and bootstrap [C] give allFSCs [A, B, C], so null-URI
                // operations try A, then B, then C.
                allFSCs = new string[assignedFSCURIs.Length + bootstrapFSCURIs.Length];
                Array.Copy(assignedFSCURIs, 0, allFSCs, 0, assignedFSCURIs.Length);
                Array.Copy(bootstrapFSCURIs, 0, allFSCs, assignedFSCURIs.Length, bootstrapFSCURIs.Length);
            }
            else
            {
                allFSCs = new string[assignedFSCURIs.Length];
                Array.Copy(assignedFSCURIs, 0, allFSCs, 0, assignedFSCURIs.Length);
            }
            
            // The log lists both inputs; formatStringArray is also handed the possibly null
            // bootstrap array when there is none.
            if(FSCConstants.Logger.IsInfoEnabled)
            {
                FSCConstants.Logger.Info("Direct assignment FSCs: {" + FSCConstants.formatStringArray(assignedFSCURIs, true) +
                                           "}, bootstrap FSCs : {" +  FSCConstants.formatStringArray(bootstrapFSCURIs, true) + "}");
            }    
            // Failover always restarts at the first assigned FSC after Init.
            activeAllFSC = 0;
            // Returns only the assigned array, the same reference the caller passed in, not the
            // combined allFSCs.
            return assignedFSCs;
        }

        /// <summary>
        /// Asks each bootstrap server in turn for the client's assignments. It returns the first
        /// non-empty comma-separated answer, and falls back to the bootstrap servers alone, then
        /// throws, when none gives one.
        /// </summary>
        private string[] InitViaBootstrap(string clientIPAddress, string[] bootstrapFSCURIs)
        {
            string theClientIP;
            string theURLEncodedClientIP;
            bootstrapFSCs = bootstrapFSCURIs;

            // Null and empty client IPs both send an empty client parameter; they differ only in
            // the label written to the logs.
            if(clientIPAddress == null)
            {
                theClientIP = "-null-";
                theURLEncodedClientIP = "";
            }
            else if(clientIPAddress.Length == 0)
            {
                theClientIP = "-emptystring-";
                theURLEncodedClientIP = "";
            }
            else
            {
                theClientIP = clientIPAddress;
                theURLEncodedClientIP = clientIPAddress; //Yes, this is right.  IPV4 'addresses' should not require URL encoding.
            }

            bool errorResponseReceived = false; // ...because as long as they don't error for THIS client IP, we will error for no bootstrap servers.

            // Ends early on a null or empty reply, and returns on the first parsed assignment
            // list; exceptions and unparseable replies move on to the next bootstrap server.
            for(int k=0; k<bootstrapFSCs.Length; k++)
            {
                string bootstrapURI = bootstrapFSCs[k]; // check next bootstrap fsc

                string bootstrapReply;

                try
                {
                    // The request URL is the bootstrap URI, a slash, the bootstrap request path,
                    // then a query with the client parameter set to the IP text unchanged.
                    bootstrapReply = SimpleGET(bootstrapURI + "/" + FSCConstants.BOOTSTRAP_URL_REQUEST + "?" +
                                               FSCConstants.BOOTSTRAP_URL_PARAMETER_CLIENT + "=" + theURLEncodedClientIP);

                    // SimpleGET gives null for any status other than 200 or 204 and an empty
                    // string for 204 or an empty body. Either one stops the loop at once, so later
                    // bootstrap servers are not asked, and marks the result as the
                    // unmappable-client error.
                    if((bootstrapReply == null) || (bootstrapReply.Length == 0))
                    {
                        if(FSCConstants.Logger.IsWarnEnabled)
                        {
                            FSCConstants.Logger.Warn("NULL bootstrap reply from " + bootstrapURI);
                        }
                        errorResponseReceived = true;
                        break;
                    }


                    // Collects the comma-separated tokens of the reply; each token is taken as one
                    // FSC URI, in the order sent.
                    List<string> parsedAssignments = new List<string>();

                    // StringTokenizer splits the reply on commas, and each token goes into the
                    // list unchanged.
                    StringTokenizer st = new StringTokenizer(bootstrapReply, ",");
                    while(st.HasMoreTokens)
                    {
                        parsedAssignments.Add(st.nextToken());
                    }

                    // A reply that yields no tokens is logged and the next bootstrap server is
                    // asked.
                    if(parsedAssignments.Count == 0)
                    {
                        if(FSCConstants.Logger.IsErrorEnabled)
                        {
                            FSCConstants.Logger.Error("Error parsing bootstrap reply from " + bootstrapURI + " '" + bootstrapReply + "'");
                        }
                        continue;
                    }

                    // On success the parsed FSCs go first and all bootstrap URIs after them, as in
                    // direct assignment, and the parsed list is returned.
                    assignedFSCs = parsedAssignments.ToArray();
                    allFSCs = new string[assignedFSCs.Length + bootstrapFSCURIs.Length];
                    Array.Copy(assignedFSCs, 0, allFSCs, 0, assignedFSCs.Length);
                    Array.Copy(bootstrapFSCURIs, 0, allFSCs, assignedFSCs.Length, bootstrapFSCURIs.Length);

                    if(FSCConstants.Logger.IsInfoEnabled)
                    {
                        FSCConstants.Logger.Info("Bootstrap assigned for client: " + theClientIP +
                                                 ", FSCs: {" + FSCConstants.formatStringArray(assignedFSCs, true) + "}, bootstrap FSCs: {" + FSCConstants.formatStringArray(bootstrapFSCURIs, true) + "}");
                    }
    
                    activeAllFSC = 0;
                    return assignedFSCs;
                }
                catch(Exception e)
                {
                    // Network or HTTP-client exceptions from this bootstrap server are logged and
                    // the next one is asked; they never set errorResponseReceived.
                    if(FSCConstants.Logger.IsErrorEnabled)
                    {
                        FSCConstants.Logger.Error("Exception requesting assignment from: " + bootstrapURI +", for client:" + theClientIP +"," + e.Message);
                    }
                    continue;
                }
            }

            // We didn't get a response or successfully retrieve assignments from any server - fall back
            // to the bootstrap URIs.
            assignedFSCs = null;
            // The fallback ring is set before the exception is thrown, so even after this failure,
            // operations with a null server array still fail over across the bootstrap servers
            // starting at index 0.
            allFSCs = new string[bootstrapFSCURIs.Length];
            Array.Copy(bootstrapFSCURIs, 0, allFSCs, 0, bootstrapFSCURIs.Length);
            activeAllFSC = 0;
            
            // True only when some server answered with a non-200/204 status, a 204, or an empty
            // body. Otherwise every server threw or gave unparseable text, and the
            // no-bootstrap-servers error is thrown instead.
            if(errorResponseReceived)
            {
                if(FSCConstants.Logger.IsErrorEnabled)
                {
                    FSCConstants.Logger.Error("No FSC assignments found for client: " + theClientIP + ", bootstrap FSCs: {"
                                              + FSCConstants.formatStringArray(bootstrapFSCURIs, true) + "}");
                }
                // Built with the bootstrap list as its server text and the unmappable error's HTTP
                // code and text id; the error code is set afterwards.
                FSCException fe = new FSCException(localizer, FSCConstants.formatStringArray(bootstrapFSCURIs, true),
                                                   FSCConstants.ERROR_CLIENT_UNMAPPABLE_0.httpCode,
                                                   FSCConstants.ERROR_CLIENT_UNMAPPABLE_0.textid);

                fe.ErrorCode = FSCConstants.ERROR_CLIENT_UNMAPPABLE_0.errorCode;
                throw fe;
            }
            else
            {
                if(FSCConstants.Logger.IsErrorEnabled)
                {
                    FSCConstants.Logger.Error("All bootstrap servers failed for client: " + theClientIP +", bootstrap FSCs: {"
                                              + FSCConstants.formatStringArray(bootstrapFSCURIs, true) + "}");
                }
                // Reports that no bootstrap server produced assignments, again naming the whole
                // bootstrap list.
                FSCException fe = new FSCException(localizer, FSCConstants.formatStringArray(bootstrapFSCURIs, true),
                                                   FSCConstants.ERROR_NO_BOOTSTRAP_SERVERS.httpCode,
                                                   FSCConstants.ERROR_NO_BOOTSTRAP_SERVERS.textid);
                fe.ErrorCode = FSCConstants.ERROR_NO_BOOTSTRAP_SERVERS.errorCode;
                throw fe;
            }
        }

        /// <summary>
        /// Returns the index in the array from getAllServiceURIs which was assigned to this client by the bootstrap call of init
        ///  or -1 if this client has not been assigned a FSC.
        /// </summary>
        /// <returns>The index in the array from getAllServiceURIs which was assigned to this client by the bootstrap call of init
        ///  or -1 if this client has not been assigned a FSC.</returns>
        public int GetActiveFSCIndex()
        {
            // Read under the same lock GetNext uses to change it; the value may change as soon as
            // the lock is released.
            lock (this)
            {
                return activeAllFSC;
            }
        }

        /// <summary>
        /// Advances activeAllFSC one step around allFSCs and returns the new server, or null once
        /// the step lands back on orgindex. Example with three servers and orgindex 0: calls return
        /// allFSCs[1], then allFSCs[2], then null after wrapping to 0, so each server is tried
        /// once.
        /// </summary>
        private string GetNext(int orgindex)
        {
            lock (this)
            {
                if (allFSCs != null)
                {
                    // The failed position is kept only for the warning, which names both the
                    // failed server and its successor.
                    int returnPos  = activeAllFSC;
                    activeAllFSC++;
                    // Wraps to the first entry after the last, so failover continues from the
                    // start of the ring.
                    if (activeAllFSC >= allFSCs.Length)
                    {
                        activeAllFSC = 0;
                    }

                    if(FSCConstants.Logger.IsWarnEnabled)
                    {
                        FSCConstants.Logger.Warn("FSC " + allFSCs[returnPos] + " [" + returnPos + "] failed, assigning next FSC " + allFSCs[activeAllFSC] + " [" + activeAllFSC + "].");
                    }

                    // The loop that called GetNext started at orgindex, so reaching it again means
                    // every server has been tried once.
                    if (activeAllFSC == orgindex)
                    {
                        return null;
                    }
                    else
                    {
                        return allFSCs[activeAllFSC];
                    }
                }
            }
            // Reached only when allFSCs is null, which happens before any Init call.
            return null;
        }

        /// <summary>
        /// Set the locale for localized error messages.  This locale overrides what the ordering of HTTP
        /// headers in HTTP messages would otherwise determine.
        /// </summary>
        /// <param name="newLocale">the Locale to use for localized messages</param>       
        public void SetLocale(CultureInfo newLocale)
        {
            // A null argument selects CultureInfo.CurrentCulture rather than keeping the previous
            // locale.
            if(newLocale != null)
            {
                locale = newLocale;
            }
            else
            {
                locale = CultureInfo.CurrentCulture;
    
            }
            // Exceptions created after this point use the new localizer; exceptions already built,
            // including cancel errors already handed to upload parts, keep the old one.
            localizer = new LocaleMessage(locale);
            HttpConstants.Localizer = localizer;
        }

        /// <summary>
        /// Determines whether the request that produced the given FSCException should be attempted against another FSC.
        /// </summary>
        /// <param name="e">FSCException that represents the results from the previous attempt</param>
        /// <returns>true if a retry should be done</returns>
        private bool ShouldFailover(FSCException e)
        {  
            // HTTP 503 always allows failover, whatever the error code.
            if(e.HttpCode == FSCConstants.HTTP_ERROR_CODE_503)
            {
                return true;
            }
            else if(e.ErrorCode <= -9000)
            {
                return false;
            }
            return true;
        }

        /**
         * @copy InterfaceFSCWholeFileIO#Upload(String, InterfaceFSCWholeFileIOProgress, Object, String[], String, String, String)
         */
        public string Upload(string policy,
                              InterfaceFSCWholeFileIOProgress progressIndicator, Object clientObject,
                              string[] fscServerURIs, string urlEncodedTicket, string fullPathToFile, string textEncoding)
        {
            // Wraps the single ticket and path in one-element arrays and returns the one
            // destination path from the batch upload.
            return Upload(policy, progressIndicator, clientObject, fscServerURIs,
                          new string[] { urlEncodedTicket }, new string[] { fullPathToFile }, textEncoding)[0];
        }    

        /// <summary>
        ///
        /// </summary>
        /// <param name="policy">in the format xyz where each of the 3 positions is a newline character semi-colon or comma; 
        /// or null if the default policy should be used</param>
        /// <param name="fscServerURIs"></param>
        /// <param name="urlEncodedTickets"></param>
        /// <param name="fullPathToFiles"></param>
        /// <param name="textEncoding"></param>
        /// <param name="progressIndicator">non-null to request status on transfer</param>
        /// <exception cref="System.ArgumentNullException">if fullPathToFiles or urlEncodedTickets are not null and contain at least one non-empty entry, and fullPathToFiles.Length == urlEncodedTickets.Length and all fullPathToFiles are non-null and all urlEncodedTickets are non-null</exception>
        /// <exception cref="System.ArgumentNullException">if fscServerURIs are not either null, or don't include a least one non-empty entry</exception>
        /// <exception cref="System.ArgumentNullException">if policy is not null, and policy.length() != 3</exception>
        /// <exception cref="System.IO.FileNotFoundException">if the file doesn't exist</exception>
        /// <exception cref="System.ArgumentNullException">if the ticket is not an upload ticket</exception>
        public string[] Upload(string policy, InterfaceFSCWholeFileIOProgress progressIndicator, Object clientObject, 
            string[] fscServerURIs, string[] urlEncodedTickets, string[] fullPathToFiles, string textEncoding)
        {
            // Both arrays must be present and of equal, non-zero length; each ticket is paired
            // with the path at the same index.
            if((fullPathToFiles == null) || (fullPathToFiles.Length < 1) ||
               (urlEncodedTickets == null) || (fullPathToFiles.Length != urlEncodedTickets.Length))
            {
                throw new System.ArgumentNullException(ARGUMENT_ERROR);
            }

            // A null server array means "use the Init ring", but an empty one is rejected here.
            if((fscServerURIs != null) && (fscServerURIs.Length == 0))
            {
                throw new System.ArgumentNullException(ARGUMENT_ERROR);
            }

            if((policy != null) && (policy.Length != POLICY_ARGUMENT_LENGTH))
            {
                throw new System.ArgumentNullException(POLICY_ARGUMENT_ERROR);
            }

            // Null entries are rejected before any network work, so a bad entry never causes a
            // partial upload.
            for (int i = 0; i < urlEncodedTickets.Length; i++)
            {
                if((urlEncodedTickets[i] == null) || (fullPathToFiles[i] == null))
                {
                    throw new System.ArgumentNullException(ARGUMENT_ERROR);
                } 
            }

            
            FSCException originalError = null;
            FSCException returnFSCException = null;
            string[] result;
            // With an explicit array, servers are tried in array order and activeAllFSC is left
            // untouched.
            if (fscServerURIs != null)
            {
                for (int i = 0; i < fscServerURIs.Length; i++)
                {
                    string theFSCServerURI = fscServerURIs[i];
                    try
                    {
                        // A FileNotFoundException or ProtocolViolationException from here is
                        // neither of the caught types, so it leaves this method at once without
                        // trying other servers.
                        result = SingleServerUploader(policy, theFSCServerURI, progressIndicator, clientObject, urlEncodedTickets, fullPathToFiles, textEncoding);
                        return result;
                    }
                    catch (FSCException r)
                    {
                        // Remembers the latest FSCException; GenerateFailoverException uses it to
                        // attach that error's inner exception when every server fails.
                        originalError = r;
                        if (!ShouldFailover(r))
                        {
                            returnFSCException = r;
                            break;
                        }
                        // A failover-allowed FSCException moves on to the next server in the
                        // array.
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        // This exception is not recorded in originalError, so if every server
                        // fails this way, the final exception carries no inner cause.
                        continue;
                    }
                }
                // A non-failover error is returned to the caller as thrown by the server attempt,
                // not wrapped in the all-servers-failed error.
                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    throw GenerateFailoverException(fscServerURIs, originalError);
                }
            }
            else
            {
                // Needs a prior Init: with activeAllFSC still -1 and allFSCs null, the first index
                // below fails before any request is sent.
                int defaultPos = GetActiveFSCIndex();
                // Starts at the active server and lets GetNext step round the ring until it
                // returns null after trying every entry once; a success leaves activeAllFSC at the
                // server that worked.
                for (string theFSCServerURI = allFSCs[defaultPos]; theFSCServerURI != null; theFSCServerURI = GetNext(defaultPos))
                {
                    try
                    {
                        result = SingleServerUploader(policy, theFSCServerURI, progressIndicator, clientObject, urlEncodedTickets, fullPathToFiles, textEncoding);
                        return result;
                    }
                    catch (FSCException r)
                    {
                        originalError = r;
                        if (!ShouldFailover(r))
                        {
                            returnFSCException = r;
                            break;
                        }
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        continue;
                    }
                }
                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    // The failover error lists the whole ring, not just the servers tried.
                    throw GenerateFailoverException(allFSCs, originalError);
                }
            }
        }


        /// <summary>
        ///
        /// </summary>
        /// <param name="policy">in the format xyz where each of the 3 positions is a newline character semi-colon or comma; 
        /// or null if the default policy should be used</param>
        /// <param name="fscServerURI"></param>
        /// <param name="urlEncodedTickets"></param>
        /// <param name="fullPathToFiles"></param>
        /// <param name="textEncoding"></param>
        /// <param name="progressIndicator">non-null to request status on transfer</param>
        /// <exception cref="System.ArgumentNullException">if fullPathToFiles or urlEncodedTickets are not null and contain at least one non-empty entry, and fullPathToFiles.Length == urlEncodedTickets.Length and all fullPathToFiles are non-null and all urlEncodedTickets are non-null</exception>
        /// <exception cref="System.ArgumentNullException">if fscServerURIs are not either null, or don't include a least one non-empty entry</exception>
        /// <exception cref="System.ArgumentNullException">if policy is not null, and policy.length() != 3</exception>
        /// <exception cref="System.IO.FileNotFoundException">if the file doesn't exist</exception>
        /// <exception cref="System.ArgumentNullException">if the ticket is not an upload ticket</exception>
        private string[] SingleServerUploader(string policy, string fscServerURI, InterfaceFSCWholeFileIOProgress progressIndicator, Object clientObject, 
            string[] urlEncodedTickets, string[] fullPathToFiles, string textEncoding)
        {
            // Sends all n files in one multipart POST to one server and returns the destination
            // paths the server reports, in response order.
            int returnCode = -1; 
            FSCException originalError = null;

            int n = fullPathToFiles.Length;

            string [] results = new string[n];

            // A slash is always appended, even when the URI already ends in one, unlike the
            // download and stream methods, which check first.
            string serverURLString = fscServerURI + "/";

            HTTPCommonsEmulator.MultipartPostMethod method = null;

            try
            {
                // Created inside the try, so a construction failure is converted by the general
                // catch and the finally block sees method as null.
                method = new HTTPCommonsEmulator.MultipartPostMethod(serverURLString);
                method.AddRequestHeader(USER_AGENT);

                // ...may reject with "400 - SR_EXC_INVALID_TICKET" if ticket application does not match target
                for(int j=0; j<n; j++)
                {
                    if (FSCConstants.Logger.IsInfoEnabled) { FSCConstants.Logger.Info("Uploading " + fullPathToFiles[j] + " to " + serverURLString); }
                    // Before version 1.6, we allowed more than 1 file per request, and used the first ticket as the header ticket.
                    // To keep compatability, we don't (can't) change how we put the ticket in the header.
                    if(j == 0)
                    {
                        method.AddRequestHeader(FSCConstants.HTTP_REQ_TICKET_PARAMETER, urlEncodedTickets[j]);
                    }

                    // Every ticket, including the first, also goes into a form parameter, in the
                    // same order as the file parts added below.
                    method.AddParameter(FSCConstants.FMS_FORMPART_UPLOAD_TICKET, urlEncodedTickets[j]);
                }

                // The policy header is sent only when a policy was given; the server's default
                // applies otherwise.
                if (policy != null)
                {
                    method.AddRequestHeader(FSCConstants.HTTP_REQ_POLICY, policy);
                }

                // Adds one file part per ticket. Text tickets marked as normalized for transport
                // get a text part that converts encoding and line endings; binary tickets and
                // non-normalized text go as raw file parts.
                for (int i = 0; i < n; i++)
                {
                    // The second argument to GetTicket is passed as true on every parse in this
                    // class. A null result means the ticket version is not recognised.
                    FMSTicketV1 theTicket = FMSV1TicketFactory.GetTicket(urlEncodedTickets[i], true);
                    if(theTicket == null)
                    {
                        // This error is thrown inside the try and rethrown unchanged by the
                        // FSCException catch, with ErrorIndex set to the file whose ticket failed.
                        originalError = new FSCException(localizer, fscServerURI, FSCConstants.CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE,
                            FSCConstants.ERROR_UNKNOWN_TICKET_TYPE.GetLocalizableMsg(FMSTicketV1.LookAtVersion(urlEncodedTickets[i])));

                        originalError.ErrorIndex = i;
                        originalError.ErrorCode = FSCConstants.ERROR_UNKNOWN_TICKET_TYPE.errorCode;
                        throw originalError;
                    }
                    else if(!(theTicket.BinaryFlag) && (theTicket.IsTextNormalizedForTransport))
                    {
                        // The text part reads the local file through a FileInfo; no existence
                        // check is made here.
                        FMSTextFilePart fmsTxtFilePart = new FMSTextFilePart(FSCConstants.FMS_FORMPART_FILEDATA,
                            new FileInfo(fullPathToFiles[i]), null, null); 

                        // Passes the caller's textEncoding together with the ticket's normalized
                        // encoding and line termination to the part for conversion.
                        fmsTxtFilePart.SetEncodingInfo(textEncoding, theTicket.NormalizedTextEncoding, theTicket.NormalizedTextLineTermination);
                        if (progressIndicator != null)
                        {
                            // A separate cancel error is built for each file, carrying that file's
                            // index, and handed to the part with the progress indicator.
                            FSCException techCancelError = 
                                new FSCException(localizer, fscServerURI, 
                                FSCConstants.ERROR_USER_CANCEL_0.httpCode,
                                FSCConstants.ERROR_USER_CANCEL_0.LocalizableMsg);

                            techCancelError.ErrorCode =
                                FSCConstants.ERROR_USER_CANCEL_0.errorCode;

                            techCancelError.ErrorIndex = i;
                            // The part receives the file name, statusMs, its index i and the total
                            // n, so progress can be reported per file.
                            fmsTxtFilePart.SetProgressIndicator(progressIndicator, clientObject, fullPathToFiles[i], statusMs, i, n, techCancelError);
                        }
                        method.AddPart(fmsTxtFilePart);
                    }
                    else
                    {
                        FMSFilePart fmsFilePart = new 
                            FMSFilePart(FSCConstants.FMS_FORMPART_FILEDATA, new FileInfo(fullPathToFiles[i]), null, null);

                        if (progressIndicator != null)
                        {
                            FSCException techCancelError = 
                                new FSCException(localizer, fscServerURI, 
                                    FSCConstants.ERROR_USER_CANCEL_0.httpCode,
                                    FSCConstants.ERROR_USER_CANCEL_0.LocalizableMsg);

                            techCancelError.ErrorCode =
                                FSCConstants.ERROR_USER_CANCEL_0.errorCode;

                            techCancelError.ErrorIndex = i;
                            fmsFilePart.SetProgressIndicator(progressIndicator, clientObject, fullPathToFiles[i], statusMs, i, n, techCancelError);

                        }

                        method.AddPart(fmsFilePart);
                    }
                }

                // A fresh client comes from the factory for each request and gets this instance's
                // timeouts before it is used.
                HTTPCommonsEmulator.HttpClient client = DefaultHttpClientFactory.GetHttpClient(FSCConstants.Logger);
                client.TimeoutMS = this.TimeoutMS;
                client.ReadWriteTimeoutMS = this.ReadWriteTimeoutMS;

                try
                {
                    returnCode = client.ExecuteMethod(method);
                }
                catch (System.ArgumentNullException e)
                {
                    // An ArgumentNullException from ExecuteMethod is turned into
                    // FSCFailoverException, which the public loop treats as "try the next server"
                    // without recording an error.
                    throw new FSCFailoverException(e);
                }

                if (returnCode == HTTPCommonsEmulator.HttpStatus.SC_OK)
                {
                    if (FSCConstants.Logger.IsInfoEnabled) { FSCConstants.Logger.Info("Upload HTTP status OK."); }
                    
                    int writeCount = 0;
                    // The Content-Type header, which includes the multipart boundary, is passed to
                    // FormDataInputStream to split the response body.
                    string contentType = method.GetResponseHeader("Content-Type").getValue();

                    Stream responseStream = method.GetResponseBodyAsStream();
                    FormDataInputStream fdis = new FormDataInputStream(responseStream, contentType);
                    // Reads the response form parts in order. Each success-destination part fills
                    // the next result slot with its first line; other part names are logged and
                    // skipped.
                    while (fdis.GetNextFormData())
                    {
                        // At most n results are kept; any further parts are not read.
                        if (writeCount >= results.Length)
                        {
                            if(FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Got more results than we expected!"); }
                            break;
                        }
                        
                        string formName = fdis.GetContentName();
                        if(FSCConstants.FMS_FORMPART_RESULT_UPLOAD_SUCCESS_DEST.Equals(formName))
                        {
                            // Slots fill in arrival order, not by ticket index, so the server's
                            // part order decides which path goes with which file.
                            string destPath = fdis.ReadLine();
                            
                            if(destPath != null)
                            {
                                results[writeCount] = destPath;
                            }
                            else
                            {
                                // An empty success part still uses up a slot, with an empty
                                // string, so later results keep their positions.
                                results[writeCount] = "";
                                if(FSCConstants.Logger.IsErrorEnabled)
                                {
                                    FSCConstants.Logger.Error("No content in " + formName + " form part!");
                                }
                            }
                            writeCount++;
                        }
                        else
                        {
                            if(FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Unexpected form part: " + formName); }
                        }
                    }

                    // A short reply is only logged: unfilled slots stay null in the returned
                    // array.
                    if((writeCount < results.Length) && FSCConstants.Logger.IsErrorEnabled)
                    {
                        FSCConstants.Logger.Error("Didn't get all the results we expected!");
                    }
                }
                else
                {
                    // Any status other than 200 becomes an FSCException built from the status line
                    // and the error headers; it is thrown after the finally block.
                    originalError = GenerateFSCException(null, fscServerURI, method);
                    if(originalError.ErrorIndex == -1)
                    {
                        // A missing index (-1) is reported as the first file.
                        originalError.ErrorIndex = 0;
                    }
                    // An index of n or more has n subtracted once. Example: with n = 2, an index
                    // of 3 becomes 1, the second file.
                    if(originalError.ErrorIndex >= n)
                    {
                        originalError.ErrorIndex = originalError.ErrorIndex - n;
                    }
                }
            }
            catch(FSCException f)
            {
                // Client-built FSCExceptions, such as the unknown-ticket error, pass through
                // unchanged.
                throw f;
            }
            catch(FileNotFoundException f)
            {
                // Must come before the IOException catch because FileNotFoundException derives
                // from IOException, and C# rejects a catch that an earlier one already covers.
                throw f;
            }
            catch (System.IO.IOException e)
            {
                
                // Only an inner exception of exactly type FSCException is kept as is; a subclass
                // fails the GetType comparison and is converted like any other IOException.
                if((e != null) && (e.InnerException != null) && (e.InnerException.GetType() == typeof(FSCException)))
                {
                    // This error is not thrown here: it falls through the finally block and is
                    // thrown at the end, keeping the ErrorIndex set when it was built.
                    originalError = (FSCException) e.InnerException;
                }
                else
                {
                    // Other I/O failures are converted with the method's status, if any, and get
                    // the same index adjustment as an HTTP error.
                    originalError = GenerateFSCException(e, fscServerURI, method);
                    if (originalError.ErrorIndex == -1)
                    {
                        originalError.ErrorIndex = 0;
                    }
                    if (originalError.ErrorIndex >= n)
                    {
                        originalError.ErrorIndex = originalError.ErrorIndex - n;
                    }
                    throw originalError;
                }
            }
            catch(System.Net.ProtocolViolationException e)
            {
                // Propagates unchanged, and since the public loop catches neither this type nor
                // IOException, no other server is tried.
                throw e;
            }
            catch (FSCFailoverException e)
            {
                // Must be rethrown as is so the public loop moves to the next server.
                throw e;
            }
            catch (System.Exception e)
            {
                // Anything else, including a failure to create the method, becomes an FSCException
                // with the same index adjustment.
                originalError = GenerateFSCException(e, fscServerURI, method);
                if (originalError.ErrorIndex == -1)
                {
                    originalError.ErrorIndex = 0;
                }
                if (originalError.ErrorIndex >= n)
                {
                    originalError.ErrorIndex = originalError.ErrorIndex - n;
                }
                throw originalError;
            }
            finally
            {
                // Runs on every path so the HTTP connection is released before any error leaves
                // the method.
                if (method != null)
                {
                    method.ReleaseConnection();
                    method = null;
                }
            }

            // Throws the error built from a non-200 status or kept from an IOException's inner
            // FSCException.
            if (originalError != null)
            {
                throw originalError;
            }

            return results;
        }


        /**
        * @copy InterfaceFSCWholeFileIO#Rollback(String, String[], String)
        */
        public void Rollback(string[] fscServerURIs, string urlEncodedTicket, string volumeUID)
        {
            // Wraps the one ticket and volume ID in arrays; a null volumeUID is allowed and sends
            // no volume-ID part for it.
            Rollback(fscServerURIs, new string[] { urlEncodedTicket }, new string[] { volumeUID });
        }        

        /// <summary>
        /// Rollback a set of files
        /// </summary>
        /// <param name="fscServerURIs"></param>
        /// <param name="urlEncodedTickets"></param>
        /// <param name="volumeUIDs"></param>
        /// <exception> System.Net.ProtocolViolationException</exception>
        /// <exception> System.ArgumentNullException</exception>
        public void Rollback(string[] fscServerURIs, string[] urlEncodedTickets, string[] volumeUIDs)
        {

            // Only the ticket array is required; volumeUIDs may be null, in which case no volume
            // IDs are sent.
            if(urlEncodedTickets == null)
            {
                throw new System.ArgumentNullException(ARGUMENT_ERROR);
            }
            // policy is a local fixed at null, so no policy header is ever sent on rollback.
            string policy = null;
            if((policy != null) && (policy.Length != POLICY_ARGUMENT_LENGTH))
            {
                throw new System.ArgumentNullException(POLICY_ARGUMENT_ERROR);
            }

            for (int i = 0; i < urlEncodedTickets.Length; i++)
            {
                if(urlEncodedTickets[i] == null) 
                {
                    throw new System.ArgumentNullException(ARGUMENT_ERROR);
                } 
            }

            FSCException originalError = null;
            FSCException returnFSCException = null;
            // An empty server array is not rejected here: the loop runs zero times and the
            // all-servers-failed error is thrown with no inner cause.
            if (fscServerURIs != null)
            {
                for (int i = 0; i < fscServerURIs.Length; i++)
                {
                    string theFSCServerURI = fscServerURIs[i];
                    try
                    {
                        // All tickets go to each server in one request; success on any one server
                        // ends the rollback.
                        SingleServerRollback(policy, theFSCServerURI, urlEncodedTickets, volumeUIDs);

                        // Success - return
                        return;
                    }
                    catch (FSCException e)
                    {
                        originalError = e;
                        if (!ShouldFailover(e))
                        {
                            returnFSCException = e;

                            break;
                        }
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        continue;
                    }
                }
                // As with upload, a non-failover error goes back as thrown and the rest of the
                // list is not tried.
                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    throw GenerateFailoverException(fscServerURIs, originalError);
                }
            }
            else
            {
                // Needs a prior Init, as for the other null-array paths.
                int defaultPos = GetActiveFSCIndex();
                // Steps round the Init ring through GetNext, so a rollback also moves activeAllFSC
                // for later operations.
                for (string theFSCServerURI = allFSCs[defaultPos]; theFSCServerURI != null; theFSCServerURI = GetNext(defaultPos))
                {
                    try
                    {
                        SingleServerRollback(policy, theFSCServerURI, urlEncodedTickets, volumeUIDs);
                        // Success - return
                        return;
                    }
                    catch (FSCException e)
                    {
                        originalError = e;
                        if (!ShouldFailover(e))
                        {
                            returnFSCException = e;

                            break;
                        }
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        continue;
                    }
                }

                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    throw GenerateFailoverException(allFSCs, originalError);
            
                }
            }
        }

        /// <summary>
        /// Sends every rollback ticket, each optionally preceded by its volume ID, in one POST and
        /// maps a failing form-parameter position back to its ticket index.
        /// </summary>
        private void SingleServerRollback(string policy, string fscServerURI, string[] urlEncodedTickets, string[] volumeUIDs)
        {
            int returnCode = -1; 
            FSCException originalError = null;

            int n = urlEncodedTickets.Length;

            // Filled only to count the success parts read from the reply; the method returns
            // nothing.
            string [] results = new string[n];

            // Records, for each form parameter in order, the index of the ticket it belongs to.
            // Each ticket adds at most two parameters, a volume ID and the ticket, so 2n slots are
            // enough.
            int [] mapIndex = new int[n * 2];
            int   mapCount  = 0;

            string serverURLString = fscServerURI + "/";
            HTTPCommonsEmulator.MultipartPostMethod method = null;

            try
            {
                method = new HTTPCommonsEmulator.MultipartPostMethod(serverURLString);
                method.AddRequestHeader(USER_AGENT);
                // Only the first ticket goes in the request header; this needs at least one
                // ticket, since an empty array fails here and is converted by the general catch.
                method.AddRequestHeader(FSCConstants.HTTP_REQ_TICKET_PARAMETER, urlEncodedTickets[0]);

                if (policy != null)
                {
                    method.AddRequestHeader(FSCConstants.HTTP_REQ_POLICY, policy);
                }

                for (int i = 0; i < n; i++)
                {
                    if (FSCConstants.Logger.IsInfoEnabled)
                    {
                        string volumeUIDString;

                        // The volume ID is read only for logging here; a null array or entry is
                        // logged as unspecified.
                        if (volumeUIDs != null && volumeUIDs[i] != null)
                        {
                            volumeUIDString = volumeUIDs[i];
                        }
                        else
                        {
                            volumeUIDString = "unspecified volumeid";
                        }

                        FSCConstants.Logger.Info("Rolling back " + urlEncodedTickets[i] + " from: " + volumeUIDString + ", server: " + serverURLString);
                    }

                    // Send volume IDs with rollback if provided
                    if (SEND_VOLUMEIDS_WITH_ROLLBACK && volumeUIDs != null && volumeUIDs[i] != null)
                    {
                        // Example: tickets A and B, with a volume ID only for A, send [volume A,
                        // ticket A, ticket B] and fill mapIndex with [0, 0, 1].
                        method.AddParameter(FSCConstants.FMS_FORMPART_ROLLBACK_FILESTOREID, volumeUIDs[i]);
                        mapIndex[mapCount] = i;
                        mapCount++;
                    }
                    // The ticket parameter is always sent, and always after its optional volume
                    // ID.
                    method.AddParameter(FSCConstants.FMS_FORMPART_ROLLBACK_TICKET, urlEncodedTickets[i]);
                    mapIndex[mapCount] = i;
                    mapCount++;
                }

                HTTPCommonsEmulator.HttpClient client = DefaultHttpClientFactory.GetHttpClient(FSCConstants.Logger);
                client.TimeoutMS = this.TimeoutMS;
                client.ReadWriteTimeoutMS = this.ReadWriteTimeoutMS;

                try
                {
                    returnCode = client.ExecuteMethod(method);
                }
                catch (System.ArgumentNullException e)
                {
                    throw new FSCFailoverException(e);
                }

                if (returnCode == HTTPCommonsEmulator.HttpStatus.SC_OK)
                {
                    if (FSCConstants.Logger.IsInfoEnabled) { FSCConstants.Logger.Info("Rollback HTTP status OK."); }

                    int writeCount = 0;
                    // The Content-Type header gives FormDataInputStream the multipart boundary it
                    // needs to split the reply.
                    string contentType = method.GetResponseHeader("Content-Type").getValue();
                    
                    Stream responseStream = method.GetResponseBodyAsStream();
                    FormDataInputStream fdis = new FormDataInputStream(responseStream, contentType);
                    // Counts rollback-success parts up to n, keeping each part's first line or an
                    // empty string; other part names are logged and skipped.
                    while (fdis.GetNextFormData())
                    {
                        if (writeCount >= results.Length)
                        {
                            if(FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Got more results than we expected!"); }
                            break;
                        }
                        
                        string formName = fdis.GetContentName();
                        if(FSCConstants.FMS_FORMPART_RESULT_ROLLBACK_SUCCESS.Equals(formName))
                        {
                            string destPath = fdis.ReadLine();
                            
                            if(destPath != null)
                            {
                                results[writeCount] = destPath;
                            }
                            else
                            {
                                results[writeCount] = "";
                                if(FSCConstants.Logger.IsErrorEnabled)
                                {
                                    FSCConstants.Logger.Error("No content in " + formName + " form part!");
                                }
                            }
                            writeCount++;
                        }
                        else
                        {
                            if(FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Unexpected form part: " + formName); }
                        }
                    }

                    if((writeCount < results.Length) && FSCConstants.Logger.IsErrorEnabled)
                    {
                        FSCConstants.Logger.Error("Didn't get all the results we expected!");
                    }
                }
                else
                {
                    // A non-200 status becomes an error built from the response, thrown after the
                    // connection is released.
                    originalError = GenerateFSCException(null, fscServerURI, method);
                    if(originalError.ErrorIndex == -1)
                    {
                        originalError.ErrorIndex = 0;
                    }
                    else
                    {
                        // The server's ErrorIndex is taken as a form-parameter position and
                        // translated to a ticket index. Example: with mapIndex [0, 0, 1], position
                        // 2 becomes ticket 1.
                        originalError.ErrorIndex = mapIndex[originalError.ErrorIndex];
                    }
                }
            }
            catch (FSCFailoverException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                // Every exception except FSCFailoverException is converted here, including I/O
                // errors, so failover rules apply to them too.
                originalError = GenerateFSCException(e, fscServerURI, method);
                if (originalError.ErrorIndex == -1)
                {
                    originalError.ErrorIndex = 0;
                }
                throw originalError;
            }
            finally
            {
                if (method != null)
                {
                    method.ReleaseConnection();
                    method = null;
                }
            }

            if (originalError != null)
            {
                throw originalError;
            }
        }

        public void Download(string policy, InterfaceFSCWholeFileIOProgress progressIndicator, Object clientObject, 
            string[] fscServerURIs, string[] urlEncodedTickets, string[] fullPathToFiles, string textEncoding)
        {
            if((fullPathToFiles == null) || (fullPathToFiles.Length < 1) ||
               (urlEncodedTickets == null) || (fullPathToFiles.Length != urlEncodedTickets.Length))
            {
                throw new System.ArgumentNullException(ARGUMENT_ERROR);
            }

            // Files are downloaded one at a time, each through its own full failover loop, and
            // later files are not attempted after a failure.
            int n = fullPathToFiles.Length;
            for (int i = 0; i < n; i++)
            {
                try
                {
                    // The index and total go to the progress indicator, so reports read as "file i
                    // of n".
                    Download(policy, progressIndicator, clientObject, fscServerURIs, urlEncodedTickets[i], fullPathToFiles[i], textEncoding, i, n);
                }
                catch(FSCException e)
                {
                    // Replaces the index with the batch position; files downloaded before this one
                    // stay on disk.
                    e.ErrorIndex = i;
                    throw e;
                }
            }
        }


        /// <summary>
        ///
        /// </summary>
        /// <param name="policy">in the format xyz where each of the 3 positions is a newline character semi-colon or comma; 
        /// or null if the default policy should be used</param>
        /// <param name="fscServerURIs"></param>
        /// <param name="urlEncodedTicket"></param>
        /// <param name="fullPathToFile"></param>
        /// <param name="textEncoding"></param>
        /// <param name="progressIndicator"></param>
        /// <exception> System.ArgumentNullException</exception>
        /// <exception> System.ArgumentNullException</exception>
        public void Download(string policy, InterfaceFSCWholeFileIOProgress progressIndicator, Object clientObject, 
            string[] fscServerURIs, string urlEncodedTicket, string fullPathToFile, string textEncoding)
        {

            // Download 1 file
            Download(policy, progressIndicator, clientObject, fscServerURIs, urlEncodedTicket, fullPathToFile, textEncoding, 0, 1);
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="policy">in the format xyz where each of the 3 positions is a newline character semi-colon or comma; 
        /// or null if the default policy should be used</param>
        /// <param name="fscServerURIs"></param>
        /// <param name="urlEncodedTicket"></param>
        /// <param name="fullPathToFile"></param>
        /// <param name="textEncoding"></param>
        /// <param name="progressIndicator"></param>
        /// <exception> System.ArgumentNullException</exception>
        /// <exception> System.ArgumentNullException</exception>
        private void Download(string policy, InterfaceFSCWholeFileIOProgress progressIndicator, Object clientObject, 
            string[] fscServerURIs, string urlEncodedTicket, string fullPathToFile, string textEncoding,
            long progressCurrentFile, long progressTotalFiles)

        {
            // The path and ticket are checked per file; the server array is not checked for
            // emptiness, so an empty array ends in the all-servers-failed error without any
            // request.
            if((fullPathToFile == null) || urlEncodedTicket == null)
            {
                throw new System.ArgumentNullException(ARGUMENT_ERROR);
            
            }
            if((policy != null) && (policy.Length != POLICY_ARGUMENT_LENGTH))
            {
                throw new System.ArgumentNullException(POLICY_ARGUMENT_ERROR);
            }

            FSCException originalError = null;
            FSCException returnFSCException = null;
            if (fscServerURIs != null)
            {
                for (int i = 0; i < fscServerURIs.Length; i++)
                {
                    string theFSCServerURI = fscServerURIs[i];
                    try
                    {
                        // Downloads the file from one server; returning normally means the local
                        // file was written and closed.
                        SingleServerDownloader(policy, theFSCServerURI, progressIndicator, clientObject, urlEncodedTicket, fullPathToFile, textEncoding, 
                            progressCurrentFile, progressTotalFiles);

                        // Parsed again after a successful download to decide whether the server
                        // copy should be removed.
                        FMSTicketV1 ticket = FMSV1TicketFactory.GetTicket(urlEncodedTicket, true);
                        // Only tickets whose ApplicationVersion matches the F100 version are cast
                        // to FMSTicketF100 and checked for the delete flag.
                        if (FMSTicketF100.VERSION.Equals(ticket.ApplicationVersion))
                        {
                            FMSTicketF100 f100Ticket = (FMSTicketF100)ticket;
                            if (f100Ticket.DeleteFlag)
                            {
                                try
                                {
                                    // With DeleteFlag set, the ticket is rolled back on the same
                                    // server list to remove the server copy. A failure there is
                                    // only logged, and the download still counts as a success.
                                    Rollback(fscServerURIs, urlEncodedTicket, f100Ticket.VolumeID);
                                }
                                catch (Exception e)
                                {
                                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Failed to rollback transient file after download, ticket: " + urlEncodedTicket, e); }
                                }
                            }
                        }

                        // Success - return
                        return;
                    }
                    catch (FSCException e)
                    {
                        originalError = e;
                        if (!ShouldFailover(e))
                        {
                            returnFSCException = e;

                            break;
                        }
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        continue;
                    }
                }
                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    throw GenerateFailoverException(fscServerURIs, originalError);

                }
            }
            else
            {
                // Needs a prior Init; failover here also moves activeAllFSC through GetNext.
                int defaultPos = GetActiveFSCIndex();


                for (string theFSCServerURI = allFSCs[defaultPos]; theFSCServerURI != null; theFSCServerURI = GetNext(defaultPos))
                {
                    try
                    {
                        SingleServerDownloader(policy, theFSCServerURI, progressIndicator, clientObject, urlEncodedTicket, fullPathToFile, textEncoding, 
                            progressCurrentFile, progressTotalFiles);

                        FMSTicketV1 ticket = FMSV1TicketFactory.GetTicket(urlEncodedTicket, true);
                        if (FMSTicketF100.VERSION.Equals(ticket.ApplicationVersion))
                        {
                            FMSTicketF100 f100Ticket = (FMSTicketF100)ticket;
                            if (f100Ticket.DeleteFlag)
                            {
                                try
                                {
                                    // Passes the whole ring as an explicit array, so the rollback
                                    // tries servers from index 0 in array order and leaves
                                    // activeAllFSC unchanged.
                                    Rollback(allFSCs, urlEncodedTicket, f100Ticket.VolumeID);
                                }
                                catch (Exception e)
                                {
                                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Failed to rollback transient file after download, ticket: " + urlEncodedTicket, e); }
                                }
                            }
                        }

                        // Success - return 
                        return;
                    }
                    catch (FSCException e)
                    {
                        originalError = e;
                        if (!ShouldFailover(e))
                        {
                            returnFSCException = e;

                            break;
                        }
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        continue;

                    }

                }
                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    throw GenerateFailoverException(allFSCs, originalError);
                }
            }
        }

        /// <summary>
        /// Fetches one file with a GET and writes it to the local path through a text or binary
        /// stream. Any recorded error deletes the local file and is thrown, so no partial file is
        /// left behind.
        /// </summary>
        private void SingleServerDownloader(string policy, string fscServerURI, InterfaceFSCWholeFileIOProgress progressIndicator, Object clientObject, 
            string urlEncodedTicket, string fullPathToFile, string textEncoding,
            long progressCurrentFile, long progressTotalFiles)

        {
            // This FileInfo is used for the progress name and for the deletions after 204 and
            // after errors.
            FileInfo localFile = new FileInfo(fullPathToFile);

            int returnCode = -1; 
            FSCException caughtException = null;


            FileStream fos = null;

            string serverURLString;
            // A slash is appended only when missing, so "host/" and "host" both end up as "host/".
            if (!fscServerURI.EndsWith("/"))
            {
                serverURLString = fscServerURI + "/";
            }
            else
            {
                serverURLString = fscServerURI;
            }

            HTTPCommonsEmulator.GetMethod method = null;
            try
            {
                method = new HTTPCommonsEmulator.GetMethod(serverURLString);
                method.AddRequestHeader(USER_AGENT);

                HTTPCommonsEmulator.HttpClient client = DefaultHttpClientFactory.GetHttpClient(FSCConstants.Logger);
                client.TimeoutMS = this.TimeoutMS;
                client.ReadWriteTimeoutMS = this.ReadWriteTimeoutMS;

                // The ticket travels in a request header; a GET has no form body.
                method.AddRequestHeader(FSCConstants.HTTP_REQ_TICKET_PARAMETER, urlEncodedTicket);

                if (policy != null)
                {
                    method.AddRequestHeader(FSCConstants.HTTP_REQ_POLICY, policy);
                }

                // Try request...
                try
                {
                    returnCode = client.ExecuteMethod(method);
                }
                catch (System.ArgumentNullException e)
                {
                    throw new FSCFailoverException(e);
                }

                // Only 200 writes data; 204 creates an empty file; any other status becomes an
                // error.
                if (returnCode == HTTPCommonsEmulator.HttpStatus.SC_OK)
                {
                    byte[] fileData = new byte[BUFF_SIZE];
                    int readCount = 0;
                    if (FSCConstants.Logger.IsInfoEnabled) { FSCConstants.Logger.Info("Download HTTP status OK."); }
                    Stream inputStream = method.GetResponseBodyAsStream();

                    // Checked only on a 200 reply, before any local file is touched, so an unknown
                    // ticket leaves an existing local copy in place.
                    FMSTicketV1 theTicket = FMSV1TicketFactory.GetTicket(urlEncodedTicket, true);
                    if(theTicket == null)
                    {
                        caughtException = new FSCException(localizer, fscServerURI,
                            FSCConstants.CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE, FSCConstants.ERROR_UNKNOWN_TICKET_TYPE.GetLocalizableMsg(FMSTicketV1.LookAtVersion(urlEncodedTicket)));
                        caughtException.ErrorIndex = 0;
                        caughtException.ErrorCode = FSCConstants.ERROR_UNKNOWN_TICKET_TYPE.errorCode;
                        throw caughtException;
                    }

                    // Delete any local copy of the file...
                    FileInfo existingFile = new FileInfo(fullPathToFile);
                    // FileMode.CreateNew below throws an IOException if the file exists, so any
                    // old copy is removed first.
                    if(existingFile.Exists) { existingFile.Delete(); }

                    // Opened only after the successful status and ticket checks; the finally block
                    // closes it on every later path.
                    fos = new FileStream(fullPathToFile, FileMode.CreateNew, FileAccess.Write);
                    FMSEncodingStream fmsEncodedOutputStream = null;


                    Stream os;
                    // Text tickets write through FMSEncodingStream, with encodings given only when
                    // the ticket is normalized for transport; binary tickets write the raw bytes.
                    if(!(theTicket.BinaryFlag))
                    {
                        if(theTicket.IsTextNormalizedForTransport)
                        {
                            // Given the ticket's normalized encoding and the caller's
                            // textEncoding; the line-termination argument is null.
                            fmsEncodedOutputStream = new FMSEncodingStream(fos, theTicket.NormalizedTextEncoding, textEncoding, null); // text write
                        }
                        else
                        {
                            fmsEncodedOutputStream = new FMSEncodingStream(fos ,null, null, null); // text write
                        }
                        os = fmsEncodedOutputStream;
                    }
                    else
                    {
                        os = fos;
                    }

                    // do the double check on reading the content-length
                    // because there appears to be a bug with reading output
                    // stream on chunked http which causes the post to complete
                    // before all the data is sent
                            
                    long progressReadSoFarOneFile = 0;

                    // A missing header throws a plain Exception, which the general catch below
                    // turns into an error, so the partial file is deleted.
                    string lenString = method.GetResponseHeader("Content-Length")?.getValue();
                    if(lenString == null)
                    {
                        throw new Exception("Missing Content-Length");
                    }
            
                    // A value long.Parse cannot read also ends in the general catch and becomes an
                    // error.
                    long contentLength = long.Parse(lenString);
                    string progressFileName = localFile.Name;

                    // The first report waits until statusMs has passed, so a download shorter than
                    // that gets only the final report after the loop.
                    DateTime nextStatusUpdate = DateTime.Now.AddMilliseconds(statusMs);
                    bool cancelFromGUI = false;
                    while(!cancelFromGUI)
                    {
                        if(progressIndicator != null)
                        {
                            // Reports at most once per statusMs; returning false from the
                            // indicator cancels with a user-cancel error for index 0 and leaves
                            // the loop.
                            if (DateTime.Now >= nextStatusUpdate)
                            {
                                if (!progressIndicator.ReportProgress(clientObject, progressFileName, progressReadSoFarOneFile, contentLength, progressCurrentFile, progressTotalFiles))
                                {
                                    caughtException =
                                        new FSCException(localizer, fscServerURI, 
                                            FSCConstants.ERROR_USER_CANCEL_0.httpCode,
                                            FSCConstants.ERROR_USER_CANCEL_0.LocalizableMsg);
                                    caughtException.ErrorCode =
                                        FSCConstants.ERROR_USER_CANCEL_0.errorCode;
                                    caughtException.ErrorIndex = 0;
                                    cancelFromGUI = true;
                                    break;
                                }
                                nextStatusUpdate = DateTime.Now.AddMilliseconds(statusMs);
                            }
                        }
                        // Reads up to BUFF_SIZE bytes; a return of 0 or less means the stream
                        // ended.
                        readCount = inputStream.Read(fileData, 0, fileData.Length);

                        if(readCount <= 0)
                        {
                            break;
                        }

                        os.Write(fileData, 0, readCount);
                        progressReadSoFarOneFile += readCount;
                        // Stops once Content-Length bytes are counted. Example: with
                        // Content-Length 10,000 and reads of 4,096, 4,096 and 1,808 bytes, the
                        // loop ends after the third read without reading further.
                        if( progressReadSoFarOneFile >= contentLength)
                        {
                            break;
                        }
                    }
                    // Pushes text held by the encoding stream into fos before the finally block
                    // closes fos; that stream itself is not closed here.
                    if(fmsEncodedOutputStream != null)
                    {
                        fmsEncodedOutputStream.Flush();
                    }

                    // One final update about progress for this file...
                    if( (progressIndicator != null) && (!cancelFromGUI) && (!progressIndicator.ReportProgress(clientObject, progressFileName, progressReadSoFarOneFile, contentLength, progressCurrentFile, progressTotalFiles)) )
                    {
                        caughtException =
                            new FSCException(localizer, fscServerURI, 
                            FSCConstants.ERROR_USER_CANCEL_0.httpCode,
                            FSCConstants.ERROR_USER_CANCEL_0.LocalizableMsg);
                        caughtException.ErrorCode =
                            FSCConstants.ERROR_USER_CANCEL_0.errorCode;
                        caughtException.ErrorIndex = 0;
                    }


                    // Any count other than Content-Length is an error, whether short or long.
                    // Example: 9,500 of 10,000 bytes, or 10,050 when the last read runs over, both
                    // give "Unexpected end of file."
                    if((caughtException == null) && (progressReadSoFarOneFile != contentLength) )
                    {
                        caughtException =
                            new FSCException(localizer, fscServerURI, 
                            FSCConstants.ERROR_GENERAL_EXCEPTION_1.httpCode,
                            FSCConstants.ERROR_GENERAL_EXCEPTION_1.GetLocalizableMsg("Unexpected end of file."));
                        caughtException.ErrorCode =
                            FSCConstants.ERROR_GENERAL_EXCEPTION_1.errorCode;
                        caughtException.ErrorIndex = 0;
                    }
                }
                else if (returnCode == HTTPCommonsEmulator.HttpStatus.SC_NO_CONTENT)
                {
                    // If empty file, create a 0 size file
                    if(fos != null)
                    {
                        fos.Close();
                    }
                    // Removes an old copy so that FileMode.CreateNew can create the new
                    // zero-length file.
                    if(localFile.Exists)
                    {
                        localFile.Delete();
                        // File.Exists checks the disk again; a file still present is only logged,
                        // and CreateNew below then throws into the general catch.
                        bool verifyDelete = File.Exists(fullPathToFile);
                        if(verifyDelete && FSCConstants.Logger.IsWarnEnabled)
                        {
                            FSCConstants.Logger.Warn("Unable to delete truncated file: " + fullPathToFile);
                        }
                    }
                    // Creates and closes an empty file to mirror a zero-length server file.
                    fos = new FileStream(fullPathToFile, FileMode.CreateNew, FileAccess.Write);
                    fos.Close();
                }
                else
                {
                    // Any status other than 200 or 204 becomes an error built from the response;
                    // it is thrown after cleanup.
                    caughtException = GenerateFSCException(null, fscServerURI, method) ;
                }
            }
            catch (FileNotFoundException nfe)
            {
                // Must come before the general catch; this exception is not one the download
                // failover loop catches, so it goes straight to the caller.
                throw nfe;
            }
            catch (FSCFailoverException e)
            {
                // Keeps the failover marker intact so the loop moves on to the next server.
                throw e;
            }
            catch (FSCException e)
            {
                // Thrown before the local file was opened, so there is nothing to delete; the
                // end-of-method cleanup is skipped on this path.
                throw e;
            }
            catch (System.Exception e)
            {
                // Any other failure, such as an I/O error while writing or a missing
                // Content-Length, is recorded rather than thrown, so the cleanup below still runs.
                if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Exception: " + e.Message); }
                caughtException = GenerateFSCException(e, fscServerURI, method);
            }
            finally
            {
                if (method != null)
                {
                    method.ReleaseConnection();
                    method = null;
                }

                // The connection is released and the file stream closed on every path, including
                // cancel and errors. An error in closing the stream, such as a full disk when its
                // last bytes are written, fails the download unless an error is already recorded.
                if(fos != null)
                {
                    try
                    {
                        fos.Close();
                        fos = null;
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                        if(caughtException == null)
                        {
                            caughtException = new FSCException(localizer, fscServerURI,
                                FSCConstants.ERROR_GENERAL_EXCEPTION_1.httpCode,
                                FSCConstants.ERROR_GENERAL_EXCEPTION_1.GetLocalizableMsg(e.Message));
                            caughtException.ErrorCode = FSCConstants.ERROR_GENERAL_EXCEPTION_1.errorCode;
                            caughtException.ErrorIndex = 0;
                        }
                    }
                }
            }

            // Every recorded error, cancels included, reaches this point after the connection is
            // released and the stream closed.
            if (caughtException != null)
            {
                if (localFile.Exists)
                {
                    // Erase possibly truncated file
                    if(fos != null)
                    {
                        // fos is still set only when closing it in the finally block threw; the
                        // close is tried again before deleting.
                        fos.Close();
                    }
                    fos= null;

                    try
                    {
                        // Deletion failures are swallowed, and the original error is still thrown.
                        localFile.Delete();
                        bool verifyDeleted = File.Exists(fullPathToFile);
                        if(verifyDeleted && FSCConstants.Logger.IsWarnEnabled)
                        {
                            FSCConstants.Logger.Warn("Unable to delete truncated file: " + fullPathToFile);
                        }
                    }
                    catch(Exception e)
                    {
                        if(FSCConstants.Logger.IsDebugEnabled)
                        {
                            Console.WriteLine(e.Message);
                            Console.WriteLine(e.StackTrace);
                        }

                    }
                }

                throw caughtException;
            }
        }

        /// <summary>
        /// Turns the method's HTTP status into an FSCException, wrapping cause when given and
        /// adding the server's error code and index headers when the status is one of the FSC error
        /// types.
        /// </summary>
        private FSCException GenerateFSCException(Exception cause, string fscServerURI, HTTPCommonsEmulator.HttpMethodBase method)
        {
            string textid = FSCConstants.TEXTID_ERROR_NO_STATUS;
            int statusCode = -1;
            // If reading the status fails, including when method is null because its creation
            // threw, statusCode stays -1 and textid keeps TEXTID_ERROR_NO_STATUS.
            try
            {
                statusCode = method.GetStatusCode();
 
                textid = method.GetStatusText();
                // The status text is URL-decoded as UTF-8 before it becomes the text id.
                textid = URLUTF8Encoder.Decode(textid);
            }
            catch (Exception e)
            {    
                if (FSCConstants.Logger.IsErrorEnabled)
                {
                    FSCConstants.Logger.Error("Unsupported encoding error - UTF-8 must be supported on the client " + e.Message);
                }
            }

            FSCException returnFSCException;
            // The two-argument-shorter constructor is used when there is no underlying exception,
            // as for plain non-200 replies.
            if(cause != null)
            {
                returnFSCException = new FSCException(localizer, cause, fscServerURI, statusCode, textid);
            }
            else
            {
                returnFSCException = new FSCException(localizer, fscServerURI, statusCode, textid);
            }

            // The error-code and error-index headers are read only for FSC error statuses; callers
            // see -1 as the index when no header set it.
            if(FSCConstants.fscHttpErrorTypes(statusCode))
            {
                // Get errorcode and errorindex if present...
                HTTPCommonsEmulator.Header headerErrorCode = method.GetResponseHeader(FSCConstants.HTTP_RESP_ERROR_CODE_PARAMETER);
                if(headerErrorCode != null)
                {
                    returnFSCException.ErrorCode = int.Parse(headerErrorCode.getValue());
                }
                HTTPCommonsEmulator.Header headerErrorIndex = method.GetResponseHeader(FSCConstants.HTTP_RESP_ERROR_INDEX_PARAMETER);
                if(headerErrorIndex != null)
                {
                    returnFSCException.ErrorIndex = int.Parse(headerErrorIndex.getValue());
                }
            }

            return returnFSCException;
        }

        /// <summary>
        /// Builds the all-servers-failed error naming every server in fscs; fe is the last
        /// FSCException seen, or null if every failure was an FSCFailoverException.
        /// </summary>
        private FSCException GenerateFailoverException(string[] fscs, FSCException fe)
        {
            string servers = FSCConstants.formatStringArray(fscs, true);
            FSCException failoverException;
            // Only fe's inner exception is carried over as the cause, not fe itself; when fe has
            // none, the result has no cause.
            if (fe != null && fe.InnerException != null)
            {
                failoverException = new FSCException(localizer, fe.InnerException, servers,
                                                     FSCConstants.ERROR_ALL_SERVERS_FAILED_1.httpCode,
                                                     FSCConstants.ERROR_ALL_SERVERS_FAILED_1.GetLocalizableMsg(servers));
            }
            else
            {
                failoverException = new FSCException(localizer, servers,
                                                     FSCConstants.ERROR_ALL_SERVERS_FAILED_1.httpCode,
                                                     FSCConstants.ERROR_ALL_SERVERS_FAILED_1.GetLocalizableMsg(servers));
            }

            failoverException.ErrorCode = FSCConstants.ERROR_ALL_SERVERS_FAILED_1.errorCode;

            return failoverException;
        }

        /**
        * @copy InterfaceFSCWholeFileIO#Transfer(String, FSCWholeFileIOProgressIndicator, boolean, String[], String[], String[])
        */
        public string[] Transfer(string policy, 
                                        InterfaceFSCWholeFileIOProgress progressIndicator, Object clientObject, bool continueOnFail,
                                        string[] fscServerURIs, string[] urlEncodedReadTickets, string[] urlEncodedWriteTickets)
        {
            // Read and write ticket arrays must be non-empty and of equal length; pair i copies
            // read ticket i to write ticket i on the server.
            if((urlEncodedReadTickets == null) || (urlEncodedReadTickets.Length < 1) ||
               (urlEncodedWriteTickets == null) || (urlEncodedReadTickets.Length != urlEncodedWriteTickets.Length))
            {
                throw new System.ArgumentNullException(ARGUMENT_ERROR);
            }

            for (int i = 0; i < urlEncodedReadTickets.Length; i++)
            {
                if((urlEncodedReadTickets[i] == null) || (urlEncodedWriteTickets[i] == null))
                {
                    throw new ArgumentNullException(ARGUMENT_ERROR);
                } 
            }

            if((policy != null) && (policy.Length != POLICY_ARGUMENT_LENGTH))
            {
                throw new ArgumentNullException(POLICY_ARGUMENT_ERROR);
            }

            FSCException originalError = null;
            FSCException returnFSCException = null;
            string[] result;
            // As in the other operations: an explicit array is tried in order, while null uses the
            // Init ring from the active index.
            if (fscServerURIs != null)
            {
                for (int i = 0; i < fscServerURIs.Length; i++)
                {
                    string theFSCServerURI = fscServerURIs[i];
                    try
                    {
                        // One POST asks the server to perform all the copies; the returned paths
                        // are in reply order.
                        result = SingleServerTransfer(policy, theFSCServerURI, continueOnFail, urlEncodedReadTickets, urlEncodedWriteTickets);

                        List<string> deleteTickets = new List<string>();
                        List<string> deleteVolumeUIDs = new List<string>();
                        // Collects the read tickets that are F100 tickets with DeleteFlag set,
                        // with their volume IDs, so the server copies can be removed in one
                        // rollback.
                        for (int j = 0; j < urlEncodedReadTickets.Length; j++)
                        {
                            FMSTicketV1 ticket = FMSV1TicketFactory.GetTicket(urlEncodedReadTickets[j], true);
                            if (FMSTicketF100.VERSION.Equals(ticket.ApplicationVersion))
                            {
                                FMSTicketF100 f100Ticket = (FMSTicketF100)ticket;
                                if (f100Ticket.DeleteFlag)
                                {
                                    deleteTickets.Add(urlEncodedReadTickets[j]);
                                    deleteVolumeUIDs.Add(f100Ticket.VolumeID);
                                }
                            }
                        }
                        if (deleteTickets.Count > 0)
                        {
                            try
                            {
                                // Sent to the same server list; a rollback failure is only logged,
                                // and the transfer result is still returned.
                                Rollback(fscServerURIs, deleteTickets.ToArray(), deleteVolumeUIDs.ToArray());
                            }
                            catch (Exception e)
                            {
                                if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Failed to rollback transient read once files after transfer.", e); }
                            }
                        }

                        // Success - return
                        return result;
                    }
                    catch (FSCException e)
                    {
                        originalError = e;
                        if (!ShouldFailover(e))
                        {
                            returnFSCException = e;

                            break;
                        }
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        continue;
                    }
                }
                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    throw GenerateFailoverException(fscServerURIs, originalError);

                }
            }
            else
            {
                // Needs a prior Init, like every null-array path.
                int defaultPos = GetActiveFSCIndex();


                for (string theFSCServerURI = allFSCs[defaultPos]; theFSCServerURI != null; theFSCServerURI = GetNext(defaultPos))
                {
                    try
                    {
                        result = SingleServerTransfer(policy, theFSCServerURI, continueOnFail, urlEncodedReadTickets, urlEncodedWriteTickets);

                        List<string> deleteTickets = new List<string>();
                        List<string> deleteVolumeUIDs = new List<string>();
                        for (int j = 0; j < urlEncodedReadTickets.Length; j++)
                        {
                            FMSTicketV1 ticket = FMSV1TicketFactory.GetTicket(urlEncodedReadTickets[j], true);
                            if (FMSTicketF100.VERSION.Equals(ticket.ApplicationVersion))
                            {
                                FMSTicketF100 f100Ticket = (FMSTicketF100)ticket;
                                if (f100Ticket.DeleteFlag)
                                {
                                    deleteTickets.Add(urlEncodedReadTickets[j]);
                                    deleteVolumeUIDs.Add(f100Ticket.VolumeID);
                                }
                            }
                        }
                        if (deleteTickets.Count > 0)
                        {
                            try
                            {
                                // Passes the whole ring, so the rollback tries it from index 0
                                // without moving activeAllFSC.
                                Rollback(allFSCs, deleteTickets.ToArray(), deleteVolumeUIDs.ToArray());
                            }
                            catch (Exception e)
                            {
                                if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Failed to rollback transient read once files after transfer.", e); }
                            }
                        }

                        // Success - return
                        return result;
                    }
                    catch (FSCException e)
                    {
                        originalError = e;
                        if (!ShouldFailover(e))
                        {
                            returnFSCException = e;

                            break;
                        }
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        continue;
                    }

                }
                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    throw GenerateFailoverException(allFSCs, originalError);

                }
            }
        }

        /// <summary>
        /// Sends all read/write pairs in one POST and reads one result per pair. A success part
        /// gives the destination path; an error part gives a code and message, and any error part
        /// makes the whole call throw FSCParallelException.
        /// </summary>
        private string[] SingleServerTransfer(string policy, string fscServerURI, bool continueOnFail, 
                                                      string[] urlEncodedReadTickets, string[] urlEncodedWriteTickets)
        {
            int returnCode = -1; 
            FSCException originalError = null;

            int n = urlEncodedReadTickets.Length;

            string [] results = new string[n];

            // Created only when the first error part arrives; a null value after parsing means
            // every pair succeeded.
            int [] errorCodes   = null;
            string[] errorMessages = null;

            HTTPCommonsEmulator.MultipartPostMethod method = null;

            string serverURLString = fscServerURI + "/";

            try
            {
                method = new HTTPCommonsEmulator.MultipartPostMethod(serverURLString);
                method.AddRequestHeader(USER_AGENT);

                // Only the presence of this part matters to the server; its value is fixed text.
                if(continueOnFail)
                {
                    // the acutal value does not matter...the server just looks for this part
                    method.AddParameter(FSCConstants.FMS_FORMPART_CONTINUE_ON_ERROR, "KeepOnTruckn");
                }
                // ...may reject with "400 - SR_EXC_INVALID_TICKET" if ticket application does not match target
                for(int j=0; j<n; j++)
                {
                    if (FSCConstants.Logger.IsInfoEnabled) { FSCConstants.Logger.Info("Transfering " + urlEncodedReadTickets[j] + " to " + urlEncodedWriteTickets[j] + " via " + fscServerURI); }
                    // Before version 1.6, we allowed more than 1 file per request, and used the first ticket as the header ticket.
                    // To keep compatability, we don't (can't) change how we put the ticket in the header.
                    if (j == 0)
                    {
                        // The first write ticket goes in the header; write tickets then go in as
                        // parameters 0 to n-1.
                        method.AddRequestHeader(FSCConstants.HTTP_REQ_TICKET_PARAMETER, urlEncodedWriteTickets[j]);
                    }

                    method.AddParameter(FSCConstants.FMS_FORMPART_TRANSFER_WRITE_TICKET, urlEncodedWriteTickets[j]);
                }
                // Read tickets follow as parameters n to 2n-1, in the same pair order.
                for(int i=0; i<n; i++)
                {
                    method.AddParameter(FSCConstants.FMS_FORMPART_TRANSFER_READ_TICKET, urlEncodedReadTickets[i]);
                }

                if (policy != null)
                {
                    method.AddRequestHeader(FSCConstants.HTTP_REQ_POLICY, policy);
                }

                HTTPCommonsEmulator.HttpClient client = DefaultHttpClientFactory.GetHttpClient(FSCConstants.Logger);
                client.TimeoutMS = this.TimeoutMS;
                client.ReadWriteTimeoutMS = this.ReadWriteTimeoutMS;

                try
                {
                    returnCode = client.ExecuteMethod(method);
                }
                catch (System.ArgumentNullException e)
                {
                    throw new FSCFailoverException(e);
                }

                if (returnCode == HTTPCommonsEmulator.HttpStatus.SC_OK)
                {
                    if (FSCConstants.Logger.IsInfoEnabled) { FSCConstants.Logger.Info("Transfer HTTP status OK."); }

                    int writeCount = 0;
                    // The Content-Type header supplies the multipart boundary for splitting the
                    // reply.
                    string contentType = method.GetResponseHeader("Content-Type").getValue();

                    Stream responseStream = method.GetResponseBodyAsStream();
                    FormDataInputStream fdis = new FormDataInputStream(responseStream, contentType);
                    while (fdis.GetNextFormData())
                    {
                        if (writeCount >= results.Length)
                        {
                            if(FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Got more results than we expected!"); }
                            break;
                        }
                        
                        string formName = fdis.GetContentName();
                        // Success parts and error parts share one counter, so each reply part
                        // fills the next pair's slot whichever kind it is.
                        if(FSCConstants.FMS_FORMPART_RESULT_UPLOAD_SUCCESS_DEST.Equals(formName))
                        {
                            string destPath = fdis.ReadLine();
                            
                            if(destPath != null)
                            {
                                results[writeCount] = destPath;
                            }
                            else
                            {
                                results[writeCount] = "";
                                if(FSCConstants.Logger.IsErrorEnabled)
                                {
                                    FSCConstants.Logger.Error("No content in " + formName + " form part!");
                                }
                            }
                            writeCount++;
                        }
                        else if(FSCConstants.FMS_FORMPART_RESULT_ERROR.Equals(formName))
                        {
                            // The arrays are sized n and indexed by the same counter as results,
                            // so codes and messages line up with pair positions.
                            if(errorCodes == null)
                            {
                                errorCodes = new int[n];
                                errorMessages = new string[n];
                            }

                            // A failed pair gets an empty path so that results keeps one entry per
                            // pair.
                            results[writeCount] = "";

                            string errCode = fdis.ReadLine();
                            if(errCode != null)
                            {
                                // An error code that is missing, not a number or out of int range
                                // is stored as -1, and parsing continues.
                                try
                                {
                                    errorCodes[writeCount] = int.Parse(errCode);
                                }
                                catch(FormatException)
                                {
                                    errorCodes[writeCount] = -1;
                                    if(FSCConstants.Logger.IsErrorEnabled)
                                    {
                                        FSCConstants.Logger.Error("Error parsing errorcode '" + errCode + "' in " + formName + " form part!");
                                    }
                                }
                                catch(OverflowException)
                                {
                                    errorCodes[writeCount] = -1;
                                    if(FSCConstants.Logger.IsErrorEnabled)
                                    {
                                        FSCConstants.Logger.Error("Error parsing errorcode '" + errCode + "' in " + formName + " form part!");
                                    }                                    // shouldn't happen, but we don't want to throw another exception...
                                }
                            }
                            else
                            {
                                errorCodes[writeCount] = -1;
                                if(FSCConstants.Logger.IsErrorEnabled)
                                {
                                    FSCConstants.Logger.Error("Missing errorcode in " + formName + " form part!");
                                }
                            }

                            // The part's second line is the message; a missing line is stored as
                            // an empty string.
                            string errMsg = fdis.ReadLine();
                            if(errMsg != null)
                            {
                                errorMessages[writeCount] = errMsg;
                            }
                            else
                            {
                                errorMessages[writeCount] = "";
                                if(FSCConstants.Logger.IsErrorEnabled)
                                {
                                    FSCConstants.Logger.Error("Missing message in " + formName + " form part!");
                                }
                            }

                            writeCount++;
                        }
                        else
                        {
                            if(FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Unexpected form part: " + formName); }
                        }
                    }

                    if((writeCount < results.Length) && FSCConstants.Logger.IsErrorEnabled)
                    {
                        FSCConstants.Logger.Error("Didn't get all the results we expected!");
                    }
                }
                else
                {
                    originalError = GenerateFSCException(null, fscServerURI, method);
                    if(originalError.ErrorIndex == -1)
                    {
                        originalError.ErrorIndex = 0;
                    }

                    // An index of n or more, pointing at a read-ticket parameter, has n
                    // subtracted. Example: with n = 3, index 4 becomes 1, the second pair.
                    if(originalError.ErrorIndex >= n)
                    {
                        originalError.ErrorIndex = originalError.ErrorIndex - n;
                    }
                }
            }
            catch (System.IO.IOException e)
            {
                // I/O failures during the request or while reading the reply become errors with
                // the same index rules as an HTTP error.
                originalError = GenerateFSCException(e, fscServerURI, method);
                if (originalError.ErrorIndex == -1)
                {
                    originalError.ErrorIndex = 0;
                }

                if (originalError.ErrorIndex >= n)
                {
                    originalError.ErrorIndex = originalError.ErrorIndex - n;
                }
                throw originalError;
            }
            catch (FSCFailoverException e)
            {
                // Left as is so the public loop moves to the next server.
                throw e;
            }
            catch (System.Exception e)
            {
                // Every other exception is converted, so the public loop's failover rules apply to
                // it.
                originalError =  GenerateFSCException(e, fscServerURI, method);
                if(originalError.ErrorIndex == -1)
                {
                    originalError.ErrorIndex = 0;
                }
                if(originalError.ErrorIndex >= n)
                {
                    originalError.ErrorIndex = originalError.ErrorIndex - n;
                }
                throw originalError;
            }
            finally
            {
                if (method != null)
                {
                    method.ReleaseConnection();
                    method = null;
                }
            }

            // An HTTP or conversion error takes priority over per-pair errors in the reply.
            if (originalError != null)
            {
                throw originalError;
            }
            else if(errorCodes != null)
            {
                // Thrown after the connection is released, with the paths, codes and messages for
                // every pair.
                throw new FSCParallelException(localizer, "Not all transfers were successfull", fscServerURI, results, errorCodes, errorMessages);
            }

            return results;
        }

        /// <summary>
        /// Returns the localizer currently in use, replaced by each SetLocale call.
        /// </summary>
        public LocaleMessage GetLocalizer()
        {
            return localizer;

        }          

        /// <summary>
        /// Do a simple HTTP GET, expect 200 or 204.  All others are considered errrors.
        ///
        /// @param targetURL
        /// @return target content if status==200, empty if 204, null otherwise
        /// </summary>
        /// <param name="targetURL"></param>
        /// <exception cref="System.Exception">System.Exception when unable to access data</exception>
        private string SimpleGET(string targetURL)
        {
            // Returns the body on 200, an empty string on 204 and null on any other status;
            // exceptions from the client propagate to the caller.
            int returnCode = -1;

            string returnString = null;
            // Uses this instance's timeouts like the transfer methods, so a slow bootstrap server
            // can hold Init for up to TimeoutMS.
            HTTPCommonsEmulator.HttpClient client = DefaultHttpClientFactory.GetHttpClient(FSCConstants.Logger);
            client.TimeoutMS = this.TimeoutMS;
            client.ReadWriteTimeoutMS = this.ReadWriteTimeoutMS;

            HTTPCommonsEmulator.GetMethod method = new HTTPCommonsEmulator.GetMethod(targetURL);
            method.AddRequestHeader(USER_AGENT);
            try
            {
                returnCode = client.ExecuteMethod(method);

                if (returnCode == HTTPCommonsEmulator.HttpStatus.SC_OK)
                {
                    returnString = method.GetResponseBodyAsString();
                }
                else if (returnCode == HTTPCommonsEmulator.HttpStatus.SC_NO_CONTENT)
                {
                    returnString = "";
                }
            }
            finally
            {
                // Runs even when ExecuteMethod throws, so a failed bootstrap attempt does not keep
                // its connection.
                method.ReleaseConnection();
            }
            return returnString;
        }

        /// <summary>
        /// Upload a stream to FSC.  Currently, only TCENG tickets are allowed to be used with
        /// stream API.  May incur network overhead of having to send the stream twice if the
        /// stream is being sent as TEXT.
        /// 
        /// Currently, no update status is available because of unpredictable stream length.
        ///
        /// @param policy or null if default policy should be used
        /// @param fscServerURIs or null if URIs were embedded in the ticket
        /// @param urlEncodedTicket with Application Mode normal or N,BXX (replace-all only).  Only TCENG 1.0 ticket are currently allowed with this method.
        /// @param inputStream source of data to be uploaded
        /// @param streamLength length of stream to be uploaded.
        /// @return destination path
        /// @throws System.Exception  and if a provided ticket is not of type TCENG 1.0
        /// </summary>
        public string Upload(string policy,
                                      string[] fscServerURIs, 
                                      string urlEncodedTicket, 
                                      Stream uploadStream, 
                                      long streamLength)
        {
            // A stream length of zero is allowed; only a negative length, a null ticket or a null
            // stream is rejected.
            if((urlEncodedTicket == null) || (uploadStream == null) || (streamLength < 0))
            {
                throw new System.ArgumentNullException(ARGUMENT_ERROR);
            }

            if((fscServerURIs != null) && (fscServerURIs.Length == 0))
            {
                throw new System.ArgumentNullException(ARGUMENT_ERROR);
            }

            if((policy != null) && (policy.Length != POLICY_ARGUMENT_LENGTH))
            {
                throw new System.ArgumentNullException(POLICY_ARGUMENT_ERROR);
            }

            // The ticket is checked once, before any server is tried, so a bad ticket costs no
            // network round trip.
            FMSTicketV1 ticket = FMSV1TicketFactory.GetTicket(urlEncodedTicket, true);
            if(ticket == null)
            {
                FSCException ticketError = new FSCException(localizer, "", FSCConstants.CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE,
                    FSCConstants.ERROR_UNKNOWN_TICKET_TYPE.GetLocalizableMsg(FMSTicketV1.LookAtVersion(urlEncodedTicket)));
                ticketError.ErrorCode = FSCConstants.ERROR_UNKNOWN_TICKET_TYPE.errorCode;
                ticketError.ErrorIndex = 0;
                throw ticketError;
            }
            // Only tickets whose ApplicationVersion is the V100 or F100 version may use the stream
            // API; others get the tickets-only error with index 0.
            if((!ticket.ApplicationVersion.Equals(FMSTicketV100.VERSION)) && 
                (!ticket.ApplicationVersion.Equals(FMSTicketF100.VERSION)))
            {
                FSCException versionError = new FSCException(localizer, "", 
                    FSCConstants.ERROR_ONLY_TCENG_TICKETS_ALLOWED_0.httpCode, 
                    FSCConstants.ERROR_ONLY_TCENG_TICKETS_ALLOWED_0.LocalizableMsg);

                versionError.ErrorCode = FSCConstants.ERROR_ONLY_TCENG_TICKETS_ALLOWED_0.errorCode;
                versionError.ErrorIndex = 0;
                throw versionError;
            }

            FSCException originalError = null;
            FSCException returnFSCException = null;
            string result;
            // An explicit array is tried in order; null uses the Init ring, which needs a prior
            // Init.
            if (fscServerURIs != null)
            {
                for (int i = 0; i < fscServerURIs.Length; i++)
                {
                    string theFSCServerURI = fscServerURIs[i];
                    try
                    {
                        // The same stream object is passed to every server attempt.
                        result = SingleServerStreamUploader(policy, theFSCServerURI, urlEncodedTicket, uploadStream, streamLength);
                        return result;
                    }
                    catch (FSCException e)
                    {
                        originalError = e;
                        if (!ShouldFailover(e))
                        {
                            returnFSCException = e;
                            break;
                        }
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        continue;
                    }
                }
                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    throw GenerateFailoverException(fscServerURIs, originalError);
                }
            }
            else
            {
                int defaultPos = GetActiveFSCIndex();
                for (string theFSCServerURI = allFSCs[defaultPos]; theFSCServerURI != null; theFSCServerURI = GetNext(defaultPos))
                {
                    try
                    {
                        result = SingleServerStreamUploader(policy, theFSCServerURI, urlEncodedTicket, uploadStream, streamLength);
                        return result;
                    }
                    catch (FSCException e)
                    {
                        originalError = e;
                        if (!ShouldFailover(e))
                        {
                            returnFSCException = e;
                            break;
                        }
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        continue;
                    }
                }
                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    throw GenerateFailoverException(allFSCs, originalError);
                }
            }
        }

        /// <summary>
        /// Download a TCENG file via an input stream.  Currently, no status updates or
        /// progress indication is available.
        ///
        /// @param policy or null if default policy should be used
        /// @param fscServerURIs or null if URIs were embedded in the ticket
        /// @param urlEncodedTicket
        /// @param downloadStream data is written to the stream as it is read from the stream
        /// @throws System.Exception  and also if a provided ticket is not of type TCENG 1.0
        /// </summary>
        public void Download(string policy, 
                                      string[] fscServerURIs, 
                                      string urlEncodedTicket, 
                                      Stream downloadStream)
        {
            if((urlEncodedTicket == null) || (downloadStream == null))
            {
                throw new System.ArgumentNullException(ARGUMENT_ERROR);
            }

            if((fscServerURIs != null) && (fscServerURIs.Length == 0))
            {
                throw new System.ArgumentNullException(ARGUMENT_ERROR);
            }
            
            if((policy != null) && (policy.Length != POLICY_ARGUMENT_LENGTH))
            {
                throw new System.ArgumentNullException(POLICY_ARGUMENT_ERROR);
            }

            FMSTicketV1 ticket = FMSV1TicketFactory.GetTicket(urlEncodedTicket, true);
            if(ticket == null)
            {
                FSCException ticketError = new FSCException(localizer, "",
                    FSCConstants.CLIENT_GENERATED_LOCALIZABLE_ERROR_CODE,
                    FSCConstants.ERROR_UNKNOWN_TICKET_TYPE.GetLocalizableMsg(FMSTicketV1.LookAtVersion(urlEncodedTicket)));

                ticketError.ErrorCode = FSCConstants.ERROR_UNKNOWN_TICKET_TYPE.errorCode;
                ticketError.ErrorIndex = 0;
                throw ticketError;
            }
            if(!ticket.ApplicationVersion.Equals(FMSTicketV100.VERSION) && (!ticket.ApplicationVersion.Equals(FMSTicketF100.VERSION)))
            {
                FSCException versionError = new FSCException(localizer, "", 
                    FSCConstants.ERROR_ONLY_TCENG_TICKETS_ALLOWED_0.httpCode, 
                    FSCConstants.ERROR_ONLY_TCENG_TICKETS_ALLOWED_0.LocalizableMsg);

                versionError.ErrorCode = FSCConstants.ERROR_ONLY_TCENG_TICKETS_ALLOWED_0.errorCode;
                versionError.ErrorIndex = 0;
                throw versionError;
            }

            FSCException originalError = null;
            FSCException returnFSCException = null;
            if (fscServerURIs != null)
            {
                for (int i = 0; i < fscServerURIs.Length; i++)
                {
                    string theFSCServerURI = fscServerURIs[i];
                    try
                    {
                        SingleServerStreamDownloader(policy, theFSCServerURI, urlEncodedTicket, downloadStream);
                        // Success
                        return;
                    }
                    catch (FSCException e)
                    {
                        originalError = e;
                        if (!ShouldFailover(e))
                        {
                            returnFSCException = e;

                            break;
                        }
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        continue;
                    }
                }
                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    throw GenerateFailoverException(fscServerURIs, originalError);
                }
            }
            else
            {
                int defaultPos = GetActiveFSCIndex();
                for (string theFSCServerURI = allFSCs[defaultPos]; theFSCServerURI != null; theFSCServerURI = GetNext(defaultPos))
                {

                    try
                    {
                        SingleServerStreamDownloader(policy, theFSCServerURI, urlEncodedTicket, downloadStream);
                        // Success
                        return;
                    }
                    catch (FSCException e)
                    {
                        originalError = e;
                        if (!ShouldFailover(e))
                        {
                            returnFSCException = e;

                            break;
                        }
                        continue;
                    }
                    catch (FSCFailoverException)
                    {
                        continue;
                    }
                }
                if (returnFSCException != null)
                {
                    throw returnFSCException;
                }
                else
                {
                    if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("All servers failed with rollover errors."); }
                    throw GenerateFailoverException(allFSCs, originalError);
                }
            }
        }

        /// <summary>
        /// Posts the stream as one file part and returns the first line of the reply's first part
        /// when that part is the success destination, or null otherwise.
        /// </summary>
        private string SingleServerStreamUploader(string policy, string fscServerURI, string urlEncodedTicket, Stream uploadStream, long streamLength)
        {
            int returnCode = -1; 
            FSCException originalError = null;

            string result = null;

            string serverURLString = null;
            // fscServerURI must be non-empty: Substring(Length - 1) on an empty string throws
            // ArgumentOutOfRangeException before the try, so it leaves the public loop at once.
            if(!(fscServerURI.Substring(fscServerURI.Length-1).Equals("/")))
            {
                serverURLString = fscServerURI + "/";
            }
            else
            {
                serverURLString = fscServerURI;
            }


            HTTPCommonsEmulator.MultipartPostMethod method = null;

            try
            {
                method = new HTTPCommonsEmulator.MultipartPostMethod(serverURLString);
                method.AddRequestHeader(USER_AGENT);
                if (FSCConstants.Logger.IsInfoEnabled) { FSCConstants.Logger.Info("Uploading to " + serverURLString); }

                // The ticket is sent both as a header and as a form parameter, as in the file
                // upload.
                method.AddRequestHeader(FSCConstants.HTTP_REQ_TICKET_PARAMETER, urlEncodedTicket);

                if (policy != null)
                {
                    method.AddRequestHeader(FSCConstants.HTTP_REQ_POLICY, policy);
                }

                method.AddParameter(FSCConstants.FMS_FORMPART_UPLOAD_TICKET, urlEncodedTicket);
                // The part is given the caller's stream and the declared streamLength, under the
                // fixed file name "streamfile".
                HTTPCommonsEmulator.FMSStreamPart fmsStreamPart = new HTTPCommonsEmulator.FMSStreamPart(FSCConstants.FMS_FORMPART_FILEDATA, "streamfile", uploadStream, null, null, streamLength);
                method.AddPart(fmsStreamPart);

                HTTPCommonsEmulator.HttpClient client = DefaultHttpClientFactory.GetHttpClient(FSCConstants.Logger);
                client.TimeoutMS = this.TimeoutMS;
                client.ReadWriteTimeoutMS = this.ReadWriteTimeoutMS;

                try
                {
                    returnCode = client.ExecuteMethod(method);
                }
                catch (System.ArgumentNullException e)
                {
                    throw new FSCFailoverException(e);
                }

                if (returnCode == HTTPCommonsEmulator.HttpStatus.SC_OK)
                {
                    if (FSCConstants.Logger.IsInfoEnabled) { FSCConstants.Logger.Info("Upload HTTP status OK."); }
                    
                    string contentType = method.GetResponseHeader("Content-Type").getValue();

                    Stream responseStream = method.GetResponseBodyAsStream();
                    FormDataInputStream fdis = new FormDataInputStream(responseStream, contentType);
                    // Only the first form part is looked at; a reply with no parts, or whose first
                    // part has another name, returns null.
                    if(fdis.GetNextFormData())
                    {
                        string formName = fdis.GetContentName();
                        if(FSCConstants.FMS_FORMPART_RESULT_UPLOAD_SUCCESS_DEST.Equals(formName))
                        {
                            result = fdis.ReadLine();
                        }
                        else if(FSCConstants.Logger.IsErrorEnabled)
                        {
                            FSCConstants.Logger.Error("Unexpected form part: " + formName);
                        }
                    }
                }
                else
                {
                    // A non-200 status becomes an error, with -1 index mapped to 0, thrown after
                    // the connection is released.
                    originalError = GenerateFSCException(null, fscServerURI, method);
                    if (originalError.ErrorIndex == -1)
                    {
                        originalError.ErrorIndex = 0;
                    }
                }
                
            }
            catch(System.IO.IOException ie)
            {
                
                // As in the file upload, an inner exception of exactly type FSCException is kept
                // and thrown after cleanup; any other IOException is converted and thrown at once.
                if((ie.InnerException != null) && (ie.InnerException.GetType() == typeof(FSCException)))
                {
                    originalError = (FSCException) ie.InnerException;
                }
                else
                {
                    originalError = GenerateFSCException(ie, fscServerURI, method);
                    if (originalError.ErrorIndex == -1)
                    {
                        originalError.ErrorIndex = 0;
                    }
                    throw originalError;
                }
            }
            catch (FSCFailoverException e)
            {
                throw e;
            }
            catch (System.Exception e)
            {
                originalError = GenerateFSCException(e, fscServerURI, method);
                if (originalError.ErrorIndex == -1)
                {
                    originalError.ErrorIndex = 0;
                }
                throw originalError;
            }
            finally
            {
                if (method != null)
                {
                    method.ReleaseConnection();
                    method = null;
                }
            }

            if (originalError != null)
            {
                throw originalError;
            }

            // Null when the reply held no success part, or when that part had no line.
            return result;
        }


        /// <summary>
        /// Copies the GET body into the caller's stream. A 204 writes nothing and counts as
        /// success; other statuses and exceptions become errors thrown after the connection is
        /// released.
        /// </summary>
        private void SingleServerStreamDownloader(string policy, string fscServerURI, string urlEncodedTicket, Stream downloadStream)
        {
            int returnCode = -1; 
            FSCException originalError = null;
            long bytesWritten = 0;


            string serverURLString;
            // Like the stream upload, an empty fscServerURI throws before the try and leaves the
            // public loop at once.
            if(!(fscServerURI.Substring(fscServerURI.Length-1).Equals("/")))
            {
                serverURLString = fscServerURI + "/";
            }
            else
            {
                serverURLString = fscServerURI;
            }
            HTTPCommonsEmulator.GetMethod method = null;
            try
            {
                method = new HTTPCommonsEmulator.GetMethod(serverURLString);
                method.AddRequestHeader(USER_AGENT);

                HTTPCommonsEmulator.HttpClient client = DefaultHttpClientFactory.GetHttpClient(FSCConstants.Logger);
                client.TimeoutMS = this.TimeoutMS;
                client.ReadWriteTimeoutMS = this.ReadWriteTimeoutMS;

                method.AddRequestHeader(FSCConstants.HTTP_REQ_TICKET_PARAMETER, urlEncodedTicket);

                if (policy != null)
                {
                    method.AddRequestHeader(FSCConstants.HTTP_REQ_POLICY, policy);
                }

                // Try request...
                try
                {
                    // An ArgumentNullException here becomes FSCFailoverException, so the next
                    // server is tried.
                    returnCode = client.ExecuteMethod(method);
                }
                catch (System.ArgumentNullException e)
                {
                    throw new FSCFailoverException(e);
                }

                if (returnCode == HTTPCommonsEmulator.HttpStatus.SC_OK)
                {
                    byte[] fileData = new byte[BUFF_SIZE];
                    int readCount = 0;
                    if (FSCConstants.Logger.IsInfoEnabled) { FSCConstants.Logger.Info("Download HTTP status OK."); }
                    Stream inputStream = method.GetResponseBodyAsStream();

                    // The stream is read to its end, and no progress report is done. A stream that
                    // ends before Content-Length bytes, when the header is present, is an error.
                    while(true)
                    {
                        readCount = inputStream.Read(fileData, 0, fileData.Length);
                        if(readCount <= 0)
                        {
                            break;
                        }
                        downloadStream.Write(fileData, 0, readCount);
                        bytesWritten += readCount;
                    }
                    // The header is read only after the stream ends, so the whole body has already
                    // been written to downloadStream before a length mismatch is found.
                    string lenString = method.GetResponseHeader("Content-Length")?.getValue();
                    if((lenString != null) && (bytesWritten != long.Parse(lenString)))
                    {
                        throw new IOException("Unexpected end of file.");
                    }
                }
                else if (returnCode != HTTPCommonsEmulator.HttpStatus.SC_NO_CONTENT)
                {
                    // Any status other than 200 or 204 becomes an error built from the response,
                    // with nothing written to the stream.
                    originalError = GenerateFSCException(null, fscServerURI, method) ;
                }
            }
            catch (FSCFailoverException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                if (FSCConstants.Logger.IsErrorEnabled) { FSCConstants.Logger.Error("Exception: " + e.Message); }
                // This catch also receives the IOException from the length check above, so a short
                // or long body becomes an FSCException wrapping it.
                originalError = GenerateFSCException(e, fscServerURI, method);
                // Bytes already written to downloadStream can't be taken back, so the error is
                // final: another server's reply would be appended after them.
                if (bytesWritten > 0)
                {
                    originalError.ErrorCode = FSCConstants.ERROR_GENERAL_EXCEPTION_1.errorCode;
                }
            }
            finally
            {
                if (method != null)
                {
                    method.ReleaseConnection();
                    method = null;
                }
            }

            if (originalError != null)
            {
                throw originalError;
            }
        }
    }
}
