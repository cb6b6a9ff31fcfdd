/*
 * xUnit tests that run the client's network jobs against FscServer instances listening on free
 * loopback ports. The jobs covered are init, upload, download, rollback, transfer, stream
 * transfers, failover, text recoding and logging. Each test instance gets its own temporary
 * folder, with one store folder per server it starts, and Dispose stops those servers and deletes
 * the folder. Files hold seeded random bytes, so round trips can be compared byte for byte.
 * Uploads return volume ids, ReadTicket turns them into read tickets, and StorePath looks into the
 * first server's store to check what it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using com.garsato.fms.servercache.stub;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

namespace com.garsato.fms.servercache.proxy.tests
{
    /// <summary>
    /// The network jobs, through CommonsFSCWholeFileIOImpl against the stand-in FSC server.
    /// </summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Version V100 with an empty volume id and binary mode; the server chooses the volume id
        /// on upload.
        /// </summary>
        public const string WriteTicket = "V100%3B%3BB";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh, uniquely named
        /// folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "fsc-tests-" + Guid.NewGuid().ToString("N"));
        private readonly List<FscServer> servers = new List<FscServer>();
        private readonly CommonsFSCWholeFileIOImpl io = NewClient();

        public ServerTests()
        {
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Every test asks for logging: the first constructor call in a process decides the
        /// logger, so the suite's order does not matter.
        /// </summary>
        public static CommonsFSCWholeFileIOImpl NewClient()
        {
            CommonsFSCWholeFileIOImpl client = new CommonsFSCWholeFileIOImpl(true);
            // 15000 ms bounds how long a request that gets no answer can hold a test.
            client.TimeoutMS = 15000;
            client.ReadWriteTimeoutMS = 15000;
            return client;
        }

        public static string ReadTicket(string volume)
        {
            // The URL-encoded form of "V100;volume;B", the binary read ticket for a given volume.
            return "V100%3B" + volume + "%3BB";
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener is stopped at once, so
            // nothing listens there until a server is started on it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string ClosedServer()
        {
            // Nothing listens on the returned port, so connections to this URL are refused.
            return "http://127.0.0.1:" + FreePort();
        }

        private FscServer StartServer(Dictionary<string, string> clientMappings = null)
        {
            // The store index is the number of servers already started, so the first server in a
            // test uses store0, the folder StorePath reads.
            FscServer server = new FscServer(FreePort(), Path.Combine(dir, "store" + servers.Count),
                                             clientMappings ?? new Dictionary<string, string>());
            server.Start();
            servers.Add(server);
            return server;
        }

        private string StorePath(string volume)
        {
            // This reads only the first server's store.
            return Path.Combine(dir, "store0", volume);
        }

        private string NewFile(string name, byte[] data)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static byte[] Bytes(int count, int seed)
        {
            byte[] data = new byte[count];
            new Random(seed).NextBytes(data);
            return data;
        }

        public void Dispose()
        {
            // Servers are stopped before the folder is deleted, so no request is still writing
            // into it.
            foreach (FscServer server in servers)
            {
                server.Stop();
            }
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A progress callback that keeps the last byte count reported for each file index; setting
        /// Answer to false makes every report ask for a cancel.
        /// </summary>
        private class Progress : InterfaceFSCWholeFileIOProgress
        {
            public bool Answer = true;
            public Dictionary<long, long> LastBytes = new Dictionary<long, long>();

            public bool ReportProgress(object clientObject, string fileName, long bytesDownloaded, long totalBytes, long currentFile, long totalFiles)
            {
                // Later reports overwrite earlier ones, so after a job this holds each file's
                // final count.
                LastBytes[currentFile] = bytesDownloaded;
                return Answer;
            }
        }

        [Fact]
        public void InitByDirectAssignmentFailsOverFromAssignedToBootstrapServers()
        {
            FscServer stub = StartServer();
            string closed = ClosedServer();

            // Init returns the assigned list unchanged. The upload passes no server list, so it
            // uses the servers set here, and the volume only lands in store0 because the client
            // moves from the closed assigned server to the stub.
            Assert.Equal(new string[] { closed }, io.Init("127.0.0.1", new string[] { closed }, new string[] { stub.Url }));
            string volume = io.Upload(null, null, null, null, WriteTicket, NewFile("a", Bytes(10, 1)), null);
            Assert.True(File.Exists(StorePath(volume)));

            // An empty assigned list with no bootstrap list is rejected with
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => io.Init("127.0.0.1", new string[0], null));
        }

        [Fact]
        public void InitByBootstrapDiscovery()
        {
            FscServer bootstrap = StartServer(new Dictionary<string, string> { { "127.0.0.1", "http://fsc1,http://fsc2" } });

            Assert.Equal(new string[] { "http://fsc1", "http://fsc2" }, io.Init("127.0.0.1", null, new string[] { bootstrap.Url }));

            // For a client with no mapping the stub replies 204, which the client reports as
            // -9032.
            FSCException unmapped = Assert.Throws<FSCException>(() => io.Init("127.0.0.2", null, new string[] { bootstrap.Url }));
            Assert.Equal(-9032, unmapped.ErrorCode);

            // A bootstrap server that refuses connections gives -9031 instead.
            FSCException unreachable = Assert.Throws<FSCException>(() => io.Init("127.0.0.1", null, new string[] { ClosedServer() }));
            Assert.Equal(-9031, unreachable.ErrorCode);
        }

        [Fact]
        public void UploadTwoFilesWithProgressThenDownloadEach()
        {
            string[] url = { StartServer().Url };
            byte[][] data = { Bytes(100000, 1), Bytes(70000, 2) };
            string[] files = { NewFile("a", data[0]), NewFile("b", data[1]) };
            Progress progress = new Progress();

            // The array form returns one volume per file, in the same order.
            string[] volumes = io.Upload(null, progress, null, url, new string[] { WriteTicket, WriteTicket }, files, null);

            Assert.Equal(2, volumes.Length);
            // Progress is keyed by file index, and each file's last report equals its full size:
            // 100000 and 70000 bytes.
            Assert.Equal(100000, progress.LastBytes[0]);
            Assert.Equal(70000, progress.LastBytes[1]);
            string[] copies = { files[0] + ".copy", files[1] + ".copy" };
            io.Download(null, progress, null, url, volumes.Select(ReadTicket).ToArray(), copies, null);
            Assert.Equal(data[0], File.ReadAllBytes(copies[0]));
            Assert.Equal(data[1], File.ReadAllBytes(copies[1]));
        }

        [Fact]
        public void EmptyVolumeDownloadsAsEmptyFile()
        {
            string[] url = { StartServer().Url };
            // The stub answers 204 with no body for an empty volume, and the client must still
            // create the file with length 0.
            string volume = io.Upload(null, null, null, url, WriteTicket, NewFile("empty", new byte[0]), null);
            string copy = Path.Combine(dir, "copy");

            io.Download(null, null, null, url, ReadTicket(volume), copy, null);

            Assert.Equal(0, new FileInfo(copy).Length);
        }

        [Fact]
        public void CancelledUploadLeavesTheServerUsable()
        {
            string[] url = { StartServer().Url };
            string file = NewFile("a", Bytes(50000, 3));

            // The progress callback returns false, so the upload is cancelled with -9501.
            FSCException cancel = Assert.Throws<FSCException>(() =>
                io.Upload(null, new Progress { Answer = false }, null, url, WriteTicket, file, null));
            Assert.Equal(-9501, cancel.ErrorCode);

            // The same file uploads afterwards to the same server.
            string volume = io.Upload(null, null, null, url, WriteTicket, file, null);
            Assert.True(File.Exists(StorePath(volume)));
        }

        [Fact]
        public void RollbackRemovesVolumesWithOrWithoutVolumeIds()
        {
            string[] url = { StartServer().Url };
            string[] volumes = io.Upload(null, null, null, url, new string[] { WriteTicket, WriteTicket },
                                         new string[] { NewFile("a", Bytes(10, 1)), NewFile("b", Bytes(10, 2)) }, null);

            // The first item gives a write ticket and names its volume id; the second gives null,
            // so its volume comes from the read ticket.
            io.Rollback(url, new string[] { WriteTicket, ReadTicket(volumes[1]) }, new string[] { volumes[0], null });

            Assert.False(File.Exists(StorePath(volumes[1])));
            // The first volume is checked through a download: its absence gives -9101 and an
            // English message naming the volume.
            FSCException missing = Assert.Throws<FSCException>(() =>
                io.Download(null, null, null, url, ReadTicket(volumes[0]), Path.Combine(dir, "copy"), null));
            Assert.Equal(-9101, missing.ErrorCode);
            Assert.StartsWith("Volume " + volumes[0] + " was not found", missing.getMessage());
        }

        [Fact]
        public void ReadOnceDownloadRollsTheVolumeBack()
        {
            string[] url = { StartServer().Url };
            byte[] data = Bytes(1000, 4);
            string volume = io.Upload(null, null, null, url, WriteTicket, NewFile("a", data), null);
            string copy = Path.Combine(dir, "copy");

            // Decoded, "F100;volume;B;;;1": the delete flag makes the client roll the volume back
            // after reading it, so the copy exists but the stored file does not.
            io.Download(null, null, null, url, "F100%3B" + volume + "%3BB%3B%3B%3B1", copy, null);

            Assert.Equal(data, File.ReadAllBytes(copy));
            Assert.False(File.Exists(StorePath(volume)));
        }

        [Fact]
        public void TransferReportsEachFailedItem()
        {
            string[] url = { StartServer().Url };
            byte[] data = Bytes(1000, 5);
            string volume = io.Upload(null, null, null, url, WriteTicket, NewFile("a", data), null);
            // The second item names a volume that was never stored.
            string[] readTickets = { ReadTicket(volume), ReadTicket("vol-missing") };
            string[] writeTickets = { WriteTicket, WriteTicket };

            // With continue-on-error the job returns per-item results in an FSCParallelException:
            // item 0 carries the new volume id and error code 0, and item 1 carries -9101 and its
            // message.
            FSCParallelException partly = Assert.Throws<FSCParallelException>(() =>
                io.Transfer(null, null, null, true, url, readTickets, writeTickets));
            Assert.Equal(data, File.ReadAllBytes(StorePath(partly.GetResultvalues()[0])));
            Assert.Equal(new int[] { 0, -9101 }, partly.getErrorcodes());
            Assert.StartsWith("Volume vol-missing was not found", partly.GetLocalizedMessages()[1]);

            // Without continue-on-error the first failure ends the job as a single FSCException
            // whose ErrorIndex is 1, the failing item.
            FSCException failed = Assert.Throws<FSCException>(() =>
                io.Transfer(null, null, null, false, url, readTickets, writeTickets));
            Assert.Equal(-9101, failed.ErrorCode);
            Assert.Equal(1, failed.ErrorIndex);
        }

        [Fact]
        public void StreamUploadAndDownload()
        {
            string[] url = { StartServer().Url };
            byte[] data = Bytes(40000, 6);

            // The stream forms take the byte count alongside the stream.
            string volume = io.Upload(null, url, WriteTicket, new MemoryStream(data), data.Length);
            MemoryStream downloaded = new MemoryStream();
            io.Download(null, url, ReadTicket(volume), downloaded);
            Assert.Equal(data, downloaded.ToArray());

            FSCException unknown = Assert.Throws<FSCException>(() =>
                io.Upload(null, url, "X200%3B%3BB", new MemoryStream(data), data.Length));
            // A ticket with the unknown version X200 gives -9004.
            Assert.Equal(-9004, unknown.ErrorCode);

            // A server that drops the connection after 1000 bytes: the bytes already in the
            // caller's stream can't be taken back, so the next server is not tried.
            TcpListener dropping = new TcpListener(IPAddress.Loopback, 0);
            dropping.Start();
            // Accepts one connection, reads the request with a single read, announces the full
            // length, writes only the first 1000 bytes, then closes the connection.
            new Thread(() =>
            {
                using (TcpClient connection = dropping.AcceptTcpClient())
                {
                    NetworkStream stream = connection.GetStream();
                    stream.Read(new byte[8192], 0, 8192);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + data.Length + "\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(data, 0, 1000);
                }
            }) { IsBackground = true }.Start();
            // The dropping server is listed first, so the working stub would be next if the client
            // moved on.
            string[] droppingFirst = { "http://127.0.0.1:" + ((IPEndPoint)dropping.LocalEndpoint).Port, url[0] };
            MemoryStream partial = new MemoryStream();
            FSCException dropped = Assert.Throws<FSCException>(() => io.Download(null, droppingFirst, ReadTicket(volume), partial));
            dropping.Stop();
            Assert.Equal(-9008, dropped.ErrorCode);
            // The caller's stream keeps exactly the 1000 bytes that arrived before the drop.
            Assert.Equal(1000, partial.Length);
        }

        [Fact]
        public void FailoverSkipsDownAndBusyServers()
        {
            string stub = StartServer().Url;
            string busy = "http://127.0.0.1:" + FreePort();
            // A one-shot server that reads the whole request body, records the User-Agent, and
            // answers 503.
            HttpListener busyServer = new HttpListener();
            busyServer.Prefixes.Add(busy + "/");
            busyServer.Start();
            string userAgent = null;
            new Thread(() =>
            {
                HttpListenerContext context = busyServer.GetContext();
                userAgent = context.Request.UserAgent;
                context.Request.InputStream.CopyTo(Stream.Null);
                context.Response.StatusCode = 503;
                context.Response.Close();
            }) { IsBackground = true }.Start();
            string file = NewFile("a", Bytes(1000, 7));

            try
            {
                // The servers are tried in order: refused, then busy, then the stub, so the volume
                // ends up in store0.
                string volume = io.Upload(null, null, null, new string[] { ClosedServer(), busy, stub }, WriteTicket, file, null);
                Assert.True(File.Exists(StorePath(volume)));
                Assert.Equal("FMS-FSCNetClientProxy/8.2 (bd:2009)", userAgent);
            }
            finally
            {
                // Closed in finally so the listener's prefix is released even when an assertion
                // fails.
                busyServer.Close();
            }

            string[] down = { ClosedServer(), ClosedServer() };
            FSCException all = Assert.Throws<FSCException>(() => io.Upload(null, null, null, down, WriteTicket, file, null));
            // With every server refusing, the client gives -9502, and the message lists the URLs
            // joined by a comma.
            Assert.Equal(-9502, all.ErrorCode);
            Assert.Contains(down[0] + "," + down[1], all.getMessage());
        }

        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        /// <summary>
        /// Latin-1 text with é and à, CRLF line ends and one empty line; each accented character is
        /// one byte in Latin-1 and two in UTF-8.
        /// </summary>
        private const string Text = "Caf\u00e9 one\r\nline two\r\n\r\nd\u00e9j\u00e0 four";

        [Fact]
        public void TextUploadIsRecodedForTransport()
        {
            string[] url = { StartServer().Url };
            // The file is read 0x4000 bytes at a time: this CRLF has its CR at 16383 and its LF at 16384.
            string text = Text + new string('x', 16383 - Text.Length) + "\r\n" + Text;

            // Read as ISO-8859-1 and sent under a text ticket that asks for UTF-8 with "\n" line
            // ends, so the store must hold UTF-8 with every CRLF turned into LF. That includes the
            // CRLF at 16383–16384, whose characters are also byte offsets here because Latin-1
            // uses one byte per character.
            string volume = io.Upload(null, null, null, url, "V100%3B%3BT%3BUTF-8%3B%0A",
                                      NewFile("latin1.txt", Latin1.GetBytes(text)), "ISO-8859-1");

            Assert.Equal(Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n")), File.ReadAllBytes(StorePath(volume)));
        }

        [Fact]
        public void TextDownloadIsRecodedToTheCallersEncoding()
        {
            string[] url = { StartServer().Url };
            string volume = io.Upload(null, null, null, url, WriteTicket,
                                      NewFile("utf8.txt", Encoding.UTF8.GetBytes(Text.Replace("\r\n", "\n"))), null);
            string copy = Path.Combine(dir, "copy.txt");

            // The stored text is UTF-8 with LF ends; downloading under the same kind of ticket
            // into ISO-8859-1 must give Latin-1 bytes with CRLF restored.
            io.Download(null, null, null, url, "V100%3B" + volume + "%3BT%3BUTF-8%3B%0A", copy, "ISO-8859-1");

            Assert.Equal(Latin1.GetBytes(Text), File.ReadAllBytes(copy));
        }

        [Fact]
        public void TextDownloadKeepsEveryCrlfLine()
        {
            string[] url = { StartServer().Url };
            byte[] data = Encoding.ASCII.GetBytes("ab\r\ncd\r\nef");
            string volume = io.Upload(null, null, null, url, WriteTicket, NewFile("crlf.txt", data), null);
            string copy = Path.Combine(dir, "copy.txt");

            // "V100;volume;T" names no encoding, so the text is not recoded, and the copy must
            // keep each CRLF byte for byte.
            io.Download(null, null, null, url, "V100%3B" + volume + "%3BT", copy, null);

            Assert.Equal(data, File.ReadAllBytes(copy));
        }

        [Fact]
        public void LoggingGoesThroughLog4net()
        {
            // The MemoryAppender collects events at Info and above through the root logger.
            MemoryAppender appender = new MemoryAppender();
            BasicConfigurator.Configure(appender);
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Root.Level = Level.Info;
            try
            {
                NewClient().Init("127.0.0.1", new string[] { "http://fsc1" }, null);
                Assert.Contains(appender.GetEvents(), e => e.Level == Level.Info && e.RenderedMessage.StartsWith("Direct assignment FSCs: {http://fsc1}"));
                // NoOpLog's underlying logger is not enabled even for Error.
                Assert.False(((ILoggerWrapper)new NoOpLog()).Logger.IsEnabledFor(Level.Error));
            }
            finally
            {
                // The appender is removed so later tests' log events are not collected into it.
                hierarchy.Root.RemoveAppender(appender);
            }
        }
    }
}
