/*
 * Checks the text the tpmdoctor executable prints for each command-line option against values
 * derived from fixed input bytes. The constructor writes those bytes into a new temporary folder,
 * and Run starts the executable as a child process with TPM_STUB_DIR pointing at that folder, then
 * returns its standard output. Expected strings are built from the same constants, so changing a
 * constant updates both sides. xUnit creates a new instance for each test, so every test gets its
 * own folder, which Dispose deletes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TPMDoctor.Tests
{
    /// <summary>
    /// Runs the built tpmdoctor with each option against the stand-in's files, seeded with known bytes.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        // boot tick 01 02 03, boot count 00 01 00, expiry "251231", TPM HWID "TPM-HWID-001"
        static readonly byte[] UserData = Encoding.ASCII.GetBytes("\x01\x02\x03\x00\x01\x00" + "251231" + "TPM-HWID-001");
        /// <summary>
        /// 568 bytes where byte i is i*7 with wraparound, so every slice the program hashes has
        /// distinct, known content.
        /// </summary>
        static readonly byte[] PubKey = Enumerable.Range(0, 568).Select(i => (byte)(i * 7)).ToArray();
        static readonly byte[] SharedSecret = Enumerable.Range(0, 128).Select(i => (byte)(255 - i)).ToArray();

        const string TpmHwid = "54-50-4D-2D-48-57-49-44-2D-30-30-31: TPM-HWID-001";
        const string NicHwid = "4E-49-43-2D-48-57-49-44-2D-30-30-32: NIC-HWID-002";
        /// <summary>
        /// SHA-1 of the 256 bytes at offsets 28 to 283, formatted by BitConverter as dash-separated
        /// hex pairs; RootHash below does the same for offsets 312 to 567.
        /// </summary>
        static readonly string ServerHash = BitConverter.ToString(SHA1.HashData(PubKey[28..284]));
        static readonly string RootHash = BitConverter.ToString(SHA1.HashData(PubKey[312..568]));

        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            File.WriteAllBytes(Path.Combine(dir, "userdata"), UserData);
            File.WriteAllBytes(Path.Combine(dir, "pubkey"), PubKey);
            File.WriteAllBytes(Path.Combine(dir, "ss"), SharedSecret);
            File.WriteAllText(Path.Combine(dir, "nic"), "NIC-HWID-002");
            // An empty owner file, while the tests expect Owner Set to print True.
            File.WriteAllText(Path.Combine(dir, "owner"), "");
        }

        public void Dispose() => Directory.Delete(dir, true);

        string Run(params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "tpmdoctor"), args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The executable reads its input files from the folder named by this variable.
            start.Environment["TPM_STUB_DIR"] = dir;
            // Invariant culture makes the expiry date print as 12/31/2025 on every machine.
            start.Environment["DOTNET_SYSTEM_GLOBALIZATION_INVARIANT"] = "1";
            using var process = Process.Start(start)!;
            // Standard output is read to the end before WaitForExit, and a non-empty standard
            // error fails the test.
            string output = process.StandardOutput.ReadToEnd();
            Assert.Equal("", process.StandardError.ReadToEnd());
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void AllShowsEveryValue()
        {
            // The expected lines end in \r\n on every platform, and some carry a trailing space.
            // BT 66051 is bytes 01 02 03 read big-endian (1*65536 + 2*256 + 3), BC 256 is 00 01
            // 00, and "251231" becomes 12/31/2025.
            Assert.Equal("\r\n"
                + " RootPubKeySHA1:" + RootHash + "\r\n"
                + " TDSPubKeySHA1: " + ServerHash + "\r\n"
                + " TPM_HWID:      " + TpmHwid + "\r\n"
                + " NIC_HWID:      " + NicHwid + " \r\n"
                + " BT:            66051 \r\n"
                + " BC:            256 \r\n"
                + " ED:            12/31/2025 \r\n"
                + " Indices #:     3 \r\n"
                + " Owner Set:     True\r\n"
                + " Intel Root Key:False\r\n"
                + " SOLVEREN Root Key:  False", Run("-a"));
        }

        [Fact]
        public void SummaryJoinsTheSameValuesWithCommas()
        {
            // The same eleven values as -a, in the same order, with no labels or spaces.
            Assert.Equal(string.Join(",", RootHash, ServerHash, TpmHwid, NicHwid,
                "66051", "256", "12/31/2025", "3", "True", "False", "False"), Run("-s"));
        }

        [Theory]
        [InlineData("-it", TpmHwid)]
        [InlineData("-IT", TpmHwid)]
        [InlineData("-in", NicHwid)]
        [InlineData("-n", "3")]
        [InlineData("-o", "True")]
        public void OptionPrintsItsValue(string option, string expected)
        {
            Assert.Equal(expected, Run(option));
        }

        [Fact]
        public void KeyPartitionAndHashes()
        {
            // -p prints the whole 568-byte partition as hex, not only the two key slices.
            Assert.Equal(BitConverter.ToString(PubKey), Run("-p"));
            Assert.Equal(RootHash, Run("-rh"));
            Assert.Equal(ServerHash, Run("-sh"));
        }

        [Fact]
        public void SharedSecretIsReadFromTheChip()
        {
            Assert.Equal(BitConverter.ToString(SharedSecret), Run("-ss"));
        }

        [Fact]
        public void UsageForNoOptionAndForAnUnknownOne()
        {
            string usage = Run();
            // The usage text begins with a platform newline, unlike the \r\n lines of -a.
            Assert.StartsWith(Environment.NewLine + "Usage: tpmdoctor [-a|-s|-it|-in|-n|-o|-p|-rh|-sh|-ss]", usage);
            Assert.Contains("  -ss:       Display Shared Secret.", usage);
            // An unknown option prints exactly the same usage text as no option.
            Assert.Equal(usage, Run("-x"));
        }
    }
}
