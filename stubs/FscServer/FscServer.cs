// A stand-in for an FSC (file-cache) server, not the real one: a small HttpListener program that
// honours the FSC protocol as FSCNetClientProxy speaks it, so that the library's jobs can run
// against it in the tests and the example. Volumes are files in a store folder; tickets are read
// with the library's own FMSV1TicketFactory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using com.garsato.fms.servercache.proxy;
using com.garsato.fms.ticket;

namespace com.garsato.fms.servercache.stub
{
    public class FscServer
    {
        private static readonly String REPLY_BOUNDARY = "FscServerReply";
        private static readonly String CRLF = "\r\n";

        private readonly HttpListener listener = new HttpListener();
        private readonly String storeDir;
        private readonly String serverName;
        private readonly IDictionary<String, String> clientMappings;
        private int lastVolume = 0;

        /// <summary>
        /// clientMappings gives, for a client address, the comma list of servers that the
        /// bootstrap request answers.
        /// </summary>
        public FscServer(int port, String storeDir, IDictionary<String, String> clientMappings)
        {
            this.storeDir = storeDir;
            this.clientMappings = clientMappings;
            serverName = "127.0.0.1:" + port;
            listener.Prefixes.Add("http://" + serverName + "/");
        }

        public String Url
        {
            get { return "http://" + serverName; }
        }

        public void Start()
        {
            Directory.CreateDirectory(storeDir);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                HttpListenerRequest request = context.Request;
                if (request.Url.AbsolutePath.EndsWith("/" + FSCConstants.BOOTSTRAP_URL_REQUEST))
                {
                    MapClient(request.QueryString[FSCConstants.BOOTSTRAP_URL_PARAMETER_CLIENT], response);
                }
                else if (request.HttpMethod == FSCConstants.HTTP_GET_METHOD)
                {
                    Download(request.Headers[FSCConstants.HTTP_REQ_TICKET_PARAMETER], response);
                }
                else
                {
                    Post(ReadParts(request), response);
                }
            }
            catch (FscError e)
            {
                response.StatusCode = e.Info.httpCode;
                response.StatusDescription = Uri.EscapeDataString(e.Message);
                response.Headers.Add(FSCConstants.HTTP_RESP_ERROR_CODE_PARAMETER, e.Info.errorCode.ToString());
                response.Headers.Add(FSCConstants.HTTP_RESP_ERROR_INDEX_PARAMETER, e.Index.ToString());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = FSCConstants.HTTP_ERROR_CODE_500;
            }
            try
            {
                response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        private void MapClient(String client, HttpListenerResponse response)
        {
            String servers;
            if ((client == null) || !clientMappings.TryGetValue(client, out servers))
            {
                response.StatusCode = FSCConstants.HTTP_SUCCESS_CODE_204;
                return;
            }
            Send(response, Encoding.ASCII.GetBytes(servers));
        }

        private void Download(String urlEncodedTicket, HttpListenerResponse response)
        {
            byte[] data = File.ReadAllBytes(ExistingVolume(ReadTicket(urlEncodedTicket, 0).VolumeID, 0));
            if (data.Length == 0)
            {
                response.StatusCode = FSCConstants.HTTP_SUCCESS_CODE_204;
                return;
            }
            Send(response, data);
        }

        /// <summary>
        /// Upload, rollback and transfer, told apart by the form parts that they send.
        /// </summary>
        private void Post(List<KeyValuePair<String, byte[]>> parts, HttpListenerResponse response)
        {
            List<int> ticketIndexes = new List<int>();
            List<int> fileIndexes = new List<int>();
            List<int> writeIndexes = new List<int>();
            List<String> results = new List<String>();
            bool continueOnError = false;
            String volumeToRollBack = null;

            for (int i = 0; i < parts.Count; i++)
            {
                String name = parts[i].Key;
                if (name == FSCConstants.FMS_FORMPART_UPLOAD_TICKET)
                {
                    ReadTicket(Text(parts[i]), i);
                    ticketIndexes.Add(i);
                }
                else if (name == FSCConstants.FMS_FORMPART_FILEDATA)
                {
                    fileIndexes.Add(i);
                }
                else if (name == FSCConstants.FMS_FORMPART_ROLLBACK_FILESTOREID)
                {
                    volumeToRollBack = Text(parts[i]);
                }
                else if (name == FSCConstants.FMS_FORMPART_ROLLBACK_TICKET)
                {
                    String volume = volumeToRollBack ?? ReadTicket(Text(parts[i]), i).VolumeID;
                    File.Delete(ExistingVolume(volume, i));
                    results.Add(FSCConstants.FMS_FORMPART_RESULT_ROLLBACK_SUCCESS + CRLF + volume);
                    volumeToRollBack = null;
                }
                else if (name == FSCConstants.FMS_FORMPART_CONTINUE_ON_ERROR)
                {
                    continueOnError = true;
                }
                else if (name == FSCConstants.FMS_FORMPART_TRANSFER_WRITE_TICKET)
                {
                    ReadTicket(Text(parts[i]), i);
                    writeIndexes.Add(i);
                }
                else if (name == FSCConstants.FMS_FORMPART_TRANSFER_READ_TICKET)
                {
                    try
                    {
                        String source = ExistingVolume(ReadTicket(Text(parts[i]), i).VolumeID, i);
                        results.Add(FSCConstants.FMS_FORMPART_RESULT_UPLOAD_SUCCESS_DEST + CRLF + NewVolume(File.ReadAllBytes(source)));
                    }
                    catch (FscError e)
                    {
                        if (!continueOnError)
                        {
                            throw;
                        }
                        results.Add(FSCConstants.FMS_FORMPART_RESULT_ERROR + CRLF + e.Info.errorCode + CRLF + e.Message);
                    }
                }
            }

            if (fileIndexes.Count < ticketIndexes.Count)
            {
                throw new FscError(FSCConstants.ERROR_GENERAL_EXCEPTION_1, FSCConstants.ERROR_GENERAL_EXCEPTION_1.GetLocalizableMsg(
                                   "no " + FSCConstants.FMS_FORMPART_FILEDATA + " part"), ticketIndexes[fileIndexes.Count]);
            }
            for (int i = 0; i < fileIndexes.Count; i++)
            {
                results.Add(FSCConstants.FMS_FORMPART_RESULT_UPLOAD_SUCCESS_DEST + CRLF + NewVolume(parts[fileIndexes[i]].Value));
            }

            response.ContentType = "multipart/form-data; boundary=" + REPLY_BOUNDARY;
            StringBuilder body = new StringBuilder();
            foreach (String result in results)
            {
                int nameEnd = result.IndexOf(CRLF);
                body.Append("--" + REPLY_BOUNDARY + CRLF + "Content-Disposition: form-data; name=\"" + result.Substring(0, nameEnd) + "\"" + CRLF
                            + CRLF + result.Substring(nameEnd + CRLF.Length) + CRLF);
            }
            body.Append("--" + REPLY_BOUNDARY + "--");
            Send(response, Encoding.UTF8.GetBytes(body.ToString()));
        }

        private static void Send(HttpListenerResponse response, byte[] data)
        {
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        private static String Text(KeyValuePair<String, byte[]> part)
        {
            return Encoding.UTF8.GetString(part.Value);
        }

        private static FMSTicketV1 ReadTicket(String urlEncodedTicket, int partIndex)
        {
            FMSTicketV1 ticket = (urlEncodedTicket == null) ? null : FMSV1TicketFactory.GetTicket(urlEncodedTicket, true);
            if (ticket == null)
            {
                String version = (urlEncodedTicket == null) ? "" : FMSTicketV1.LookAtVersion(urlEncodedTicket);
                throw new FscError(FSCConstants.ERROR_UNKNOWN_TICKET_TYPE,
                                   FSCConstants.ERROR_UNKNOWN_TICKET_TYPE.GetLocalizableMsg(version), partIndex);
            }
            return ticket;
        }

        private String ExistingVolume(String volume, int partIndex)
        {
            String path = Path.Combine(storeDir, volume);
            if ((volume.Length == 0) || !File.Exists(path))
            {
                throw new FscError(FSCConstants.ERROR_VOLUME_FILE_NOT_FOUND_4,
                                   FSCConstants.ERROR_VOLUME_FILE_NOT_FOUND_4.GetLocalizableMsg(volume, path, storeDir, serverName), partIndex);
            }
            return path;
        }

        private String NewVolume(byte[] data)
        {
            String volume;
            do
            {
                volume = "vol-" + Interlocked.Increment(ref lastVolume);
            }
            while (File.Exists(Path.Combine(storeDir, volume)));
            File.WriteAllBytes(Path.Combine(storeDir, volume), data);
            return volume;
        }

        /// <summary>
        /// The form parts of a multipart/form-data request, by name: the first filename="..." of
        /// each part's Content-Disposition. A string part ends with CRLF; a file part (two
        /// filename values) does not; the closing delimiter starts with its own CRLF.
        /// </summary>
        private static List<KeyValuePair<String, byte[]>> ReadParts(HttpListenerRequest request)
        {
            MemoryStream bodyStream = new MemoryStream();
            request.InputStream.CopyTo(bodyStream);
            byte[] body = bodyStream.ToArray();
            String contentType = request.ContentType;
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + contentType.Substring(contentType.IndexOf("boundary=") + "boundary=".Length));
            byte[] headerEnd = Encoding.ASCII.GetBytes(CRLF + CRLF);

            List<KeyValuePair<String, byte[]>> parts = new List<KeyValuePair<String, byte[]>>();
            int at = IndexOf(body, delimiter, 0);
            while ((at >= 0) && (body[at + delimiter.Length] != '-'))
            {
                int headerStart = at + delimiter.Length + CRLF.Length;
                int dataStart = IndexOf(body, headerEnd, headerStart) + headerEnd.Length;
                String headers = Encoding.UTF8.GetString(body, headerStart, dataStart - headerStart);
                int next = IndexOf(body, delimiter, dataStart);
                int dataEnd = next;
                if (body[next + delimiter.Length] == '-')
                {
                    dataEnd -= CRLF.Length;
                }
                String filename = "filename=\"";
                int nameStart = headers.IndexOf(filename) + filename.Length;
                if (headers.IndexOf(filename, nameStart) < 0)
                {
                    dataEnd -= CRLF.Length;
                }
                byte[] data = new byte[dataEnd - dataStart];
                Array.Copy(body, dataStart, data, 0, data.Length);
                parts.Add(new KeyValuePair<String, byte[]>(headers.Substring(nameStart, headers.IndexOf('"', nameStart) - nameStart), data));
                at = next;
            }
            return parts;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while ((j < pattern.Length) && (data[i + j] == pattern[j]))
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// FscServer PORT STOREDIR [CLIENTIP=URL,URL ...]
        /// </summary>
        public static void Main(String[] args)
        {
            Dictionary<String, String> mappings = new Dictionary<String, String>();
            for (int i = 2; i < args.Length; i++)
            {
                int equals = args[i].IndexOf('=');
                mappings[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
            }
            FscServer server = new FscServer(int.Parse(args[0]), args[1], mappings);
            server.Start();
            Console.WriteLine("FSC stand-in server at " + server.Url + "/, volumes in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>
    /// An error reply: its status and code from info, its raw message, and the index of the form
    /// part at fault.
    /// </summary>
    public class FscError : Exception
    {
        public readonly FSCErrorInfo Info;
        public readonly int Index;

        public FscError(FSCErrorInfo info, String rawMessage, int index)
            : base(rawMessage)
        {
            Info = info;
            Index = index;
        }
    }
}
