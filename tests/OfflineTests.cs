/*
 * xUnit tests of library behaviour that needs no network. They cover ticket reading by version,
 * the English text of a client error, the size suffixes of configuration values, the buffer size
 * read from settings, and the version line printed by the info entry point. The assembly attribute
 * turns off parallel runs for every test class in this assembly, which the Console swap below
 * depends on.
 */
using System;
using System.IO;
using com.garsato.fms.servercache.proxy;
using com.garsato.fms.ticket;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.garsato.fms.servercache.proxy.tests
{
    /// <summary>
    /// The parts of the library that need no server.
    /// </summary>
    public class OfflineTests
    {
        [Fact]
        public void TicketsOfEachVersionAreRead()
        {
            // Decoded, this is "V100;vol-4;T;UTF-8;\n": mode T is not B, so the ticket is text,
            // and its non-empty fourth field makes it normalized for transport.
            FMSTicketV1 text = FMSV1TicketFactory.GetTicket("V100%3Bvol-4%3BT%3BUTF-8%3B%0A", true);
            Assert.IsType<FMSTicketV100>(text);
            Assert.False(text.BinaryFlag);
            Assert.True(text.IsTextNormalizedForTransport);
            Assert.Equal("UTF-8", text.NormalizedTextEncoding);
            Assert.Equal("\n", text.NormalizedTextLineTermination);

            // Only three fields: Field(3) falls back to an empty string, so this text ticket is
            // sent as it is.
            FMSTicketV1 plainText = FMSV1TicketFactory.GetTicket("V100%3Bvol-4%3BT", true);
            Assert.False(plainText.IsTextNormalizedForTransport);

            // Decoded, this is "F100;vol-3;B;;;1": the two empty fields keep "1" in the sixth
            // place, where DeleteFlag reads it.
            FMSTicketF100 readOnce = (FMSTicketF100)FMSV1TicketFactory.GetTicket("F100%3Bvol-3%3BB%3B%3B%3B1", true);
            Assert.True(readOnce.BinaryFlag);
            Assert.True(readOnce.DeleteFlag);
            Assert.Equal("vol-3", readOnce.VolumeID);
            // An unencoded ticket read with urlEncoded false; its missing sixth field reads as
            // empty, so the delete flag is off.
            Assert.False(((FMSTicketF100)FMSV1TicketFactory.GetTicket("F100;vol-3;B", false)).DeleteFlag);

            // An unknown version gives null from the factory, but LookAtVersion still returns the
            // first field for error text.
            Assert.Null(FMSV1TicketFactory.GetTicket("X200%3Bvol-3%3BB", true));
            Assert.Equal("X200", FMSTicketV1.LookAtVersion("X200%3Bvol-3%3BB"));
        }

        [Fact]
        public void ClientErrorGivesEnglishSentenceWithItsParameters()
        {
            // The client is needed only for its localizer, which renders the raw message.
            CommonsFSCWholeFileIOImpl io = ServerTests.NewClient();
            string servers = FSCConstants.formatStringArray(new string[] { "http://a", "http://b" }, true);
            FSCException e = new FSCException(io.GetLocalizer(), servers,
                FSCConstants.ERROR_ALL_SERVERS_FAILED_1.httpCode,
                FSCConstants.ERROR_ALL_SERVERS_FAILED_1.GetLocalizableMsg(servers));

            // The localizer turns the text id and its single parameter into one English sentence
            // with the server list filled in.
            Assert.Equal("All file server caches failed: http://a,http://b.", e.getMessage());
        }

        [Fact]
        public void ConfigValueParserRules()
        {
            // Upper-case K, M and G multiply by 1024, 1024² and 1024³, and surrounding spaces are
            // ignored; a lower-case or unknown suffix, or null, gives 0.
            Assert.Equal(32768, ConfigValueParser.ParseLong(" 32K "));
            Assert.Equal(2L * 1024 * 1024, ConfigValueParser.ParseLong("2M"));
            Assert.Equal(3L * 1024 * 1024 * 1024, ConfigValueParser.ParseLong("3G"));
            Assert.Equal(0, ConfigValueParser.ParseLong("12k"));
            Assert.Equal(0, ConfigValueParser.ParseLong("12L"));
            Assert.Equal(0, ConfigValueParser.ParseLong(null));
            // 4G is 4294967296, above int.MaxValue, so ParseInt gives 0, while 1K still fits.
            Assert.Equal(0, ConfigValueParser.ParseInt("4G"));
            Assert.Equal(1024, ConfigValueParser.ParseInt("1K"));
        }

        [Fact]
        public void BufferSizeComesFromAppSettings()
        {
            Assert.Equal(32768, FSCConstants.BuffSize);
        }

        [Fact]
        public void MainPrintsTheVersion()
        {
            // Console.Out is process-wide; it is restored in finally so a failing main cannot
            // leave later tests writing into the StringWriter.
            TextWriter stdout = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                FSCNetClientProxyInfo.main(new string[0]);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Equal("FSCNETClientProxy version: 8.2, build date: 2009", printed.ToString().Trim());
        }
    }
}
