/*
 * Reads values held in a TPM through a native library and prints either one of them or a full
 * report, depending on the single command-line option. Main builds one TPMCtrl, fills its
 * user-data and public-key-partition buffers, then hashes two 256-byte keys sliced from that
 * partition. The hashes are compared with two fixed SHA-1 strings to report which root key is
 * present. Values such as the owner flag, index count and NIC hardware ID are fetched from native
 * code at the moment they are printed.
 */
using System;

namespace TPMDoctor
{
    class Program
    {
        // Intel's root public key
        private const string IntelRootPubkeySHA1 =
            "EC-76-DD-1F-16-CA-7C-1A-35-6E-C9-AA-F4-D9-74-D7-7E-56-C0-5D";
        
        // SOLVEREN root public key
        private const string SolverenRootPubkeySHA1 =
            "70-A9-A7-4E-80-24-7F-32-09-AB-18-C0-A6-58-9D-1B-A0-3B-39-FD";

        /// <summary>
        /// Only args[0] is examined; any further arguments are ignored.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                ShowUsage();
                return;
            }

            TPMCtrl tpm = new TPMCtrl();
            // Both reads run before the option is checked, so even an unrecognised option reads
            // the TPM before usage is printed. The partition read must come before the hashing
            // below, because RootPublicKey and TDSvrPublicKey copy their bytes out of that buffer.
            tpm.GetUserData();
            tpm.GetPublicKeyParitition();

            // Hashes come back as upper-case hex pairs joined by hyphens, the same layout as the
            // two constants, so a plain string comparison is enough to match them.
            string sRootHash = GetSHA1Hash(tpm.RootPublicKey);
            string sServerPubKeyHash = GetSHA1Hash(tpm.TDSvrPublicKey);

            // ToLower makes every option case-insensitive, so "-A" behaves like "-a".
            if (args[0].ToLower().Equals("-a"))
            {
                // The last two fields are exact, case-sensitive comparisons of the root key hash
                // against the two constants; at most one of them can be true.
                System.Console.Write(
                     "\r\n"
                   + " RootPubKeySHA1:{0}\r\n"
                   + " TDSPubKeySHA1: {1}\r\n"
                   + " TPM_HWID:      {2}\r\n"
                   + " NIC_HWID:      {3} \r\n"
                   + " BT:            {4} \r\n"
                   + " BC:            {5} \r\n"
                   + " ED:            {6} \r\n"
                   + " Indices #:     {7} \r\n"
                   + " Owner Set:     {8}\r\n"
                   + " Intel Root Key:{9}\r\n"
                   + " SOLVEREN Root Key:  {10}",       
                   sRootHash,
                   sServerPubKeyHash,
                   tpm.TPM_HWID,
                   tpm.NIC_HWID,
                   tpm.BootTick.ToString(),
                   tpm.BootCount.ToString(),
                   tpm.ExpiryDate.ToShortDateString(),
                   tpm.TPMIndexCount,
                   tpm.IsTPMOwnerSet,
                   sRootHash.Equals(IntelRootPubkeySHA1),
                   sRootHash.Equals(SolverenRootPubkeySHA1)
                   );
            }
            else if (args[0].ToLower().Equals("-s"))
            {
                // Same eleven values in the same order as the -a report, without labels and
                // without a trailing newline, for parsing by another program.
                System.Console.Write("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}",
                   sRootHash,
                   sServerPubKeyHash,
                   tpm.TPM_HWID,
                   tpm.NIC_HWID,
                   tpm.BootTick.ToString(),
                   tpm.BootCount.ToString(),
                   tpm.ExpiryDate.ToShortDateString(),
                   tpm.TPMIndexCount,
                   tpm.IsTPMOwnerSet,
                   sRootHash.Equals(IntelRootPubkeySHA1),
                   sRootHash.Equals(SolverenRootPubkeySHA1)
                   );
            }
            else if (args[0].ToLower().Equals("-in"))
               System.Console.Write(tpm.NIC_HWID);
            else if (args[0].ToLower().Equals("-it"))
                System.Console.Write(tpm.TPM_HWID);
            else if (args[0].ToLower().Equals("-o"))
                System.Console.Write(tpm.IsTPMOwnerSet.ToString());
            else if (args[0].ToLower().Equals("-n"))
                System.Console.Write(tpm.TPMIndexCount);
            else if (args[0].ToLower().Equals("-ss"))
            {
                // The shared buffer is read from the TPM only for this option; elsewhere SS is
                // never filled.
                tpm.GetSS();
                System.Console.Write(tpm.SS);
            }
            else if (args[0].ToLower().Equals("-rh")) // root pub key hash
                System.Console.Write(sRootHash);
            else if (args[0].ToLower().Equals("-sh")) //server pub key hash
                System.Console.Write(sServerPubKeyHash);
            else if (args[0].ToLower().Equals("-p"))
                System.Console.Write(tpm.PubKeyPartition);
            else
                ShowUsage();
        }

        static void ShowUsage()
        {
            System.Console.WriteLine();
            System.Console.WriteLine("Usage: tpmdoctor [-a|-s|-it|-in|-n|-o|-p|-rh|-sh|-ss]");
            System.Console.WriteLine("  -a:        Display all TD related information inside TPM.");
            System.Console.WriteLine("  -s:        Output all values delimited by a comma sign.");
            System.Console.WriteLine("  -it:       Display HWID from inside TPM.");
            System.Console.WriteLine("  -in:       Display HWID from inside NIC.");
            System.Console.WriteLine("  -n:        Display the total number of indices created inside TPM.");
            System.Console.WriteLine("  -o:        Display if TPM owner has been set.");
            System.Console.WriteLine("  -p:        Display Public Key Partition Data.");
            System.Console.WriteLine("  -rh:       Display the SHA-1 hash of the root public key.");
            System.Console.WriteLine("  -sh:       Display the SHA-1 hash of the TD server public key.");
            System.Console.WriteLine("  -ss:       Display Shared Secret.");
        }

        /// <summary>
        /// Hashes the whole array; for the 256-byte keys this gives 20 bytes, printed as 59
        /// characters (20 pairs plus 19 hyphens).
        /// </summary>
        static string GetSHA1Hash(byte[] pub_key)
        {
            System.Security.Cryptography.SHA1 sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();

            return BitConverter.ToString(sha1.ComputeHash(pub_key));
        }
    }
}
