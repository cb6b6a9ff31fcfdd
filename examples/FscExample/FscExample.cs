using System;
using System.IO;
using com.garsato.fms.servercache.proxy;

namespace com.garsato.fms.servercache.example
{
    /// <summary>
    /// FscExample SERVERURL FILE: uploads FILE, downloads the new volume back to FILE.downloaded,
    /// prints the volume id and both sizes, then rolls the volume back.
    /// </summary>
    public class FscExample
    {
        public static void Main(string[] args)
        {
            CommonsFSCWholeFileIOImpl io = new CommonsFSCWholeFileIOImpl(false);
            io.Init("127.0.0.1", new string[] { args[0] }, null);

            string volume = io.Upload(null, null, null, null, "V100%3B%3BB", args[1], null);
            string readTicket = "V100%3B" + volume + "%3BB";
            string copy = args[1] + ".downloaded";
            io.Download(null, null, null, null, readTicket, copy, null);

            Console.WriteLine("volume: " + volume);
            Console.WriteLine("uploaded bytes: " + new FileInfo(args[1]).Length);
            Console.WriteLine("downloaded bytes: " + new FileInfo(copy).Length);

            io.Rollback(null, readTicket, volume);
        }
    }
}
