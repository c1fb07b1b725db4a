/*
 * Checks TPMCtrl's save and read methods in a round trip through its own storage, inside a
 * temporary folder that is the process's current directory for the length of each test. Each test
 * saves bytes through a save method, calls the matching read method and compares the properties it
 * fills. Bytes builds inputs with known contents, and some save methods are static while reads go
 * through the instance.
 */
using System.Text;
using Xunit;

namespace TPMDoctor.Tests
{
    /// <summary>
    /// Calls TPMCtrl as a caller does. The stand-in keeps the chip in the current folder, so each test
    /// runs in a fresh one; the tests of this class run one at a time.
    /// </summary>
    public class TPMCtrlTests : IDisposable
    {
        /// <summary>
        /// Stored so that Dispose can restore it; Dispose restores it before deleting, so the
        /// folder being deleted is not the current directory.
        /// </summary>
        readonly string previous = Directory.GetCurrentDirectory();
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Field initializers run before the constructor body, so this TPMCtrl is constructed while
        /// the previous directory is still current.
        /// </summary>
        readonly TPMCtrl tpm = new TPMCtrl();

        public TPMCtrlTests() => Directory.SetCurrentDirectory(dir);

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Byte i is i + seed with wraparound; for Bytes(300, 1), element 255 is 0.
        /// </summary>
        static byte[] Bytes(int count, int seed) => Enumerable.Range(0, count).Select(i => (byte)(i + seed)).ToArray();

        [Fact]
        public void UserDataIsSavedAndDecoded()
        {
            Assert.True(tpm.SaveDataToTPM(Encoding.ASCII.GetBytes("\x01\x02\x03\x00\x01\x00" + "251231" + "TPM-HWID-001")));
            tpm.GetUserData();
            Assert.Equal(66051, tpm.BootTick);
            Assert.Equal(256, tpm.BootCount);
            Assert.Equal(new DateTime(2025, 12, 31), tpm.ExpiryDate);
            Assert.Equal("54-50-4D-2D-48-57-49-44-2D-30-30-31: TPM-HWID-001", tpm.TPM_HWID);
        }

        [Fact]
        public void ExpiryThatIsNotDigitsGivesYear1000()
        {
            tpm.SaveDataToTPM(Encoding.ASCII.GetBytes("\x01\x02\x03\x00\x01\x00" + "25AB31" + "TPM-HWID-001"));
            tpm.GetUserData();
            // The expiry digits contain letters, and the expected date then has year 1000.
            Assert.Equal(1000, tpm.ExpiryDate.Year);
        }

        [Fact]
        public void CertIsSavedAndReadBack()
        {
            byte[] cert = Bytes(300, 1);
            Assert.True(tpm.SaveCertToTpm(cert));
            tpm.GetCert();
            // The cert reads back as 541 bytes: the 300 saved, followed by 241 zero bytes.
            Assert.Equal(BitConverter.ToString(cert.Concat(new byte[241]).ToArray()), tpm.Cert);
        }

        [Fact]
        public void SharedSecretIsSavedAndReadBack()
        {
            byte[] ss = Bytes(128, 9);
            TPMCtrl.SaveSSToTPM(ss);
            tpm.GetSS();
            Assert.Equal(BitConverter.ToString(ss), tpm.SS);
        }

        [Fact]
        public void KeyPartitionIsSavedAndSplitIntoItsKeys()
        {
            byte[] partition = Bytes(568, 3);
            TPMCtrl.SavePublicKeyToTPM(partition);
            tpm.GetPublicKeyParitition();
            // The partition must keep every one of its bytes, and its key slices are 256 bytes at
            // offsets 28 and 312.
            Assert.Equal(BitConverter.ToString(partition), tpm.PubKeyPartition);
            Assert.Equal(partition[28..284], tpm.TDSvrPublicKey);
            Assert.Equal(partition[312..568], tpm.RootPublicKey);
        }

        [Fact]
        public void InitSetsTheOwnerAndClearEmptiesTheChip()
        {
            // One value is saved first; after InitTPMByDLL the index count is expected to be 1,
            // and after ClearAllTPM it is expected to be 0 with no owner.
            TPMCtrl.SaveSSToTPM(Bytes(128, 0));
            Assert.True(tpm.InitTPMByDLL());
            Assert.True(tpm.IsTPMOwnerSet);
            Assert.Equal(1, tpm.TPMIndexCount);
            Assert.True(tpm.ClearAllTPM());
            Assert.False(tpm.IsTPMOwnerSet);
            Assert.Equal(0, tpm.TPMIndexCount);
        }

        [Fact]
        public void HWIDIsTakenFromTheNetworkAdapter()
        {
            // This relative path lands in the per-test folder, the current directory from which
            // GetHWID_Init is expected to take the value.
            File.WriteAllText("nic", "NIC-HWID-002");
            tpm.GetHWID_Init();
            Assert.Equal("NIC-HWID-002", tpm.HWID_Init);
        }
    }
}
