/*
 * Exercises Main.Run end to end: each test builds a transport stream out of 188-byte packets,
 * writes it to the fixed input path, runs the indexer, and checks the console lines and the bytes
 * of the index file. Packet builds one packet, and Run handles setup, output capture and cleanup.
 * Run returns the non-empty output lines, and the index bytes or null when no index file was
 * written.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UniversalIndexer.Tests
{
    // Main.Run reads a fixed path and writes to the console, so each test runs it in a fresh
    // working folder with Console.Out captured; the tests share one class and run in turn.
    public class MainTests
    {
        /// <summary>
        /// Fixed input path that Main.Run reads; the index is expected at this name with "x"
        /// appended.
        /// </summary>
        private const string TSFilename = @"V:\GALSAZA\merantau_720x576.ts";

        private static byte[] Packet(byte b1, byte b2, byte b3, params byte[] body)
        {
            // Filling with 255 leaves every byte past the header and body as padding; 71 in byte 0
            // is the TS sync byte the indexer checks for.
            byte[] packet = Enumerable.Repeat((byte)255, 188).ToArray();
            packet[0] = 71;
            packet[1] = b1;
            packet[2] = b2;
            packet[3] = b3;
            // The body must fit in the 184 bytes after the header, or CopyTo throws.
            body.CopyTo(packet, 4);
            return packet;
        }

        private static string[] Run(byte[] stream, out byte[] index)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string oldFolder = Directory.GetCurrentDirectory();
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Directory.CreateDirectory(folder);
            try
            {
                Directory.SetCurrentDirectory(folder);
                // A null stream leaves the input file absent, which the missing-input test relies
                // on.
                if (stream != null)
                    File.WriteAllBytes(TSFilename, stream);
                Console.SetOut(output);
                Main.Run();
                index = File.Exists(TSFilename + "x") ? File.ReadAllBytes(TSFilename + "x") : null;
            }
            finally
            {
                // Restored in finally so that a failing Run does not leave later tests with a
                // captured console or a changed working folder.
                Console.SetOut(oldOut);
                Directory.SetCurrentDirectory(oldFolder);
                Directory.Delete(folder, true);
            }
            // Empty lines are dropped, so the expected arrays list only the text lines.
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void IndexesPesStartsThatFollowANewPcr()
        {
            byte[] stream = new[]
            {
                Packet(31, 255, 16),
                // PMT on PID 256 whose PCR PID is 256.
                Packet(65, 0, 16, 0, 2, 176, 18, 0, 1, 193, 0, 0, 225, 0),
                Packet(65, 0, 17, 0, 0, 1, 224),
                // PCR 10.0 s.
                Packet(1, 0, 32, 183, 16, 0, 6, 221, 208, 126, 0),
                Packet(65, 0, 18, 0, 0, 1, 224),
                Packet(65, 0, 19, 0, 0, 1, 224),
                // PCR 22.5 s.
                Packet(1, 0, 36, 183, 16, 0, 15, 115, 20, 126, 0),
                Packet(65, 0, 21, 0, 0, 1, 224),
            }.SelectMany(packet => packet).ToArray();

            string[] lines = Run(stream, out byte[] index);

            // Two 11-byte entries are expected, one for each of the two PES starts kept out of the
            // three found.
            Assert.Equal(new byte[]
            {
                129, 0, 0, 0, 0, 0, 0, 5, 0, 0, 0,
                129, 0, 0, 12, 0, 0, 128, 8, 0, 0, 0,
            }, index);
            // The running-time line is filtered out because it reports elapsed time, which is not
            // fixed; the 12.500s length is the last PCR of 22.500s minus the first of 10.000s.
            Assert.Equal(new[]
            {
                "Starting indexing of [" + TSFilename + "]",
                "Searching the first PSI-PMT packet...",
                " * PMT PID is 256 (0x100) - 1 Packets skipped since beginning",
                " * PCR PID is 256 (0x100) - We assume it is also the video PID",
                "Searching the first PCR...",
                " * First PCR value is 10.000s - 3 Packets skipped since beginning",
                "Searching PES sections start for indexing...",
                " * 8 TS packets were read",
                " * 3 PES sections were found",
                " * 1 PES sections were filtered",
                " * Last PCR value is 22.500s",
                " * Movie length estimation is 12.500s",
                "End of indexing.",
            }, lines.Where(line => !line.StartsWith(" * Indexing running time was")));
        }

        [Fact]
        public void IndexesAPcrBelowTheFirstOne()
        {
            // No packet comes before the PMT here, and the second PCR is lower than the first, yet
            // the PES start after it still gets an index entry.
            byte[] stream = new[]
            {
                Packet(65, 0, 16, 0, 2, 176, 18, 0, 1, 193, 0, 0, 225, 0),
                // PCR 10.0 s, then 9.5 s.
                Packet(1, 0, 32, 183, 16, 0, 6, 221, 208, 126, 0),
                Packet(65, 0, 17, 0, 0, 1, 224),
                Packet(1, 0, 34, 183, 16, 0, 6, 133, 236, 126, 0),
                Packet(65, 0, 19, 0, 0, 1, 224),
            }.SelectMany(packet => packet).ToArray();

            Run(stream, out byte[] index);

            Assert.Equal(new byte[]
            {
                129, 0, 0, 0, 0, 0, 0, 3, 0, 0, 0,
                129, 0, 0, 255, 255, 255, 128, 5, 0, 0, 0,
            }, index);
        }

        [Fact]
        public void RefusesAMissingInput()
        {
            // With no input written, only the error line is expected and no index file may exist.
            string[] lines = Run(null, out byte[] index);

            Assert.Equal(new[] { "ERROR: Input file [" + TSFilename + "] doesn't exist!" }, lines);
            Assert.Null(index);
        }

        [Fact]
        public void StopsAfterAPacketWithoutSyncByte()
        {
            // A copy of a valid packet with its sync byte zeroed sits between two good packets;
            // the expected count of 2 shows that reading stops there and the third packet is never
            // read.
            byte[] lost = Packet(31, 255, 16);
            lost[0] = 0;
            byte[] stream = Packet(31, 255, 16).Concat(lost).Concat(Packet(31, 255, 16)).ToArray();

            string[] lines = Run(stream, out byte[] index);

            Assert.Contains("ERROR: Missing the TS sync byte!", lines);
            Assert.Contains(" * 2 TS packets were read", lines);
        }

        [Fact]
        public void WarnsAboutTrailingBytes()
        {
            // One full packet plus 2 extra bytes gives 190 bytes, not a multiple of 188, so the
            // warning appears while the full packet is still counted.
            byte[] stream = Packet(31, 255, 16).Concat(new byte[] { 71, 0 }).ToArray();

            string[] lines = Run(stream, out byte[] index);

            Assert.Contains("WARNING: The file doesn't contain an exact number of TS packets!", lines);
            Assert.Contains(" * 1 TS packets were read", lines);
        }
    }
}
