/*
 * Wraps a native TPM library: P/Invoke declarations for reading and writing TPM storage, plus a
 * class that keeps fixed-size byte buffers filled by those calls. Callers first run GetUserData,
 * GetPublicKeyParitition, GetSS or GetCert to fill a buffer. The matching properties then slice
 * and decode it: boot values, expiry date and hardware ID come from the 24-byte user data, and two
 * 256-byte keys come from the 568-byte partition. Properties that call native code directly read
 * the TPM or NIC again on every access.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace TPMDoctor
{
    public class TPMCtrl
    {
        //
        // WinBond TPM APIs are used here.
        //

        private const int HWID_LENGTH = 12;
        /// <summary>
        /// User data layout as read below: bytes 0-2 boot tick, 3-5 boot count, 6-11 expiry date,
        /// 12-23 hardware ID, together filling all 24 bytes.
        /// </summary>
        private const int EXPIRYDATE_LENGTH = 6;
        private const int BOOTTICK_LENGTH = 3;
        private const int USERDATA_LENGTH = 24;
        private const int BOOTCOUNT_LENGTH = 3; 

        #region Routine-accessed methods

        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static void SaveSSToTPM(byte[] SS);

        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static void SavePublicKeyToTPM(byte[] PublicKey);

        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static void SaveUserDataToTPM(byte[] UserData);

        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static void SaveCertToTPM(byte[] Cert, int CertSize);

        /// <summary>
        /// The pointer-taking reads receive no length, so each managed buffer passed in must be at
        /// least as large as the native side writes.
        /// </summary>
        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public unsafe extern static void ReadSSFromTPM(byte* SS);

        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public unsafe extern static void ReadPubKeyPartitionFromTPM(byte* PublicKey);

        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public unsafe extern static void ReadDataFromTPM(byte* UserData);

        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public unsafe extern static void ReadCertFromTPM(byte* Cert);
                
        #endregion

        #region TPM Owner-accessed methods

        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static void InitTPM();

        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public unsafe extern static void GetHWIDFromNIC(byte* bHwid);

        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static void ClearAll();

        // 00 - the owner has not been set!
        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static byte IsOwnerSet();

        [DllImport("TPMCtrl_WinBond.dll", CallingConvention = CallingConvention.StdCall)]
        public extern static int GetIndexCount();

        #endregion

        #region private data

        /// <summary>
        /// Each buffer stays all zeros until its Get method runs, and properties decode whatever is
        /// present at that time.
        /// </summary>
        private byte[] m_bHWID = new byte[HWID_LENGTH];
        private byte[] m_SS = new byte[128];
        private byte[] m_PublicKeyPartition = new byte[568];
        private byte[] m_UserData = new byte[USERDATA_LENGTH];
        private byte[] m_Cert = new byte[541];

        #endregion

        #region Public properties

        /// <summary>
        /// Calls the native function on every read; the value is not cached.
        /// </summary>
        public int TPMIndexCount
        {
            get
            {
                return GetIndexCount();
            } 
        }

        public bool IsTPMOwnerSet
        {
            get
            {
                return IsOwnerSet() != 0;
            }
        }

        /// <summary>
        /// Reflects m_bHWID, which only GetHWID_Init fills; before that it decodes twelve zero
        /// bytes.
        /// </summary>
        public string HWID_Init
        {
            get
            {
                return Encoding.ASCII.GetString(m_bHWID);
            }
        }

        public string SS
        {
            get
            {
                return BitConverter.ToString(m_SS, 0);
            }
        }

        /// <summary>
        /// Bytes 28 to 283 of the partition; a fresh array is returned on each read, so callers may
        /// change it without affecting the buffer.
        /// </summary>
        public byte[] TDSvrPublicKey
        {
            get
            {
                byte[] bPubKey = new byte[256];
                Array.Copy(m_PublicKeyPartition, 28, bPubKey, 0, 256);

                return bPubKey;
            }
        }

        public string PubKeyPartition
        {
            get
            {
                return BitConverter.ToString(m_PublicKeyPartition);
            }
        }

        /// <summary>
        /// Offset 28 + 256 + 28 = 312, and 312 + 256 = 568, so this key ends exactly at the end of
        /// the partition buffer.
        /// </summary>
        public byte[] RootPublicKey
        {
            get
            {
                byte[] bPubKey = new byte[256];
                Array.Copy(m_PublicKeyPartition, 28 + 256 + 28, bPubKey, 0, 256);

                return bPubKey;
            }
        }

        public string Cert
        {
            get
            {
                return BitConverter.ToString(m_Cert, 0);
            }
        }

        /// <summary>
        /// The three stored bytes are big-endian; they are reversed into the low bytes of a
        /// four-byte array with a zero top byte. On a little-endian machine, bytes 01 02 03 give
        /// 0x010203 = 66051. The result is always between 0 and 16777215.
        /// </summary>
        public int BootTick
        {
            get
            {
                byte[] aBootTick = new byte[4];
                byte[] bBootTick = new byte[4];
                Array.Copy(m_UserData, 0, aBootTick, 0, BOOTTICK_LENGTH);
                bBootTick[0] = aBootTick[2];
                bBootTick[1] = aBootTick[1];
                bBootTick[2] = aBootTick[0];
                bBootTick[3] = 0;

                return BitConverter.ToInt32(bBootTick, 0);
            }
        }

        /// <summary>
        /// Same three-byte big-endian decoding as BootTick, taken from bytes 3-5 of the user data.
        /// </summary>
        public int BootCount
        {
            get
            {
                byte[] aBootCount = new byte[4];
                byte[] bBootCount = new byte[4];
                Array.Copy(m_UserData, 0 + 3, aBootCount, 0, BOOTCOUNT_LENGTH);
                bBootCount[0] = aBootCount[2];
                bBootCount[1] = aBootCount[1];
                bBootCount[2] = aBootCount[0];
                bBootCount[3] = 0;

                return BitConverter.ToInt32(bBootCount, 0);
            }
        }

        /// <summary>
        /// The six expiry bytes are ASCII digits in pairs for year, month and day. The year is
        /// added to 2000, so "25" becomes 2025.
        /// </summary>
        public DateTime ExpiryDate
        {
            get
            {
                DateTime dtExpiryDate = DateTime.Now;
                try
                {
                    byte[] bExpirtyDate = new byte[EXPIRYDATE_LENGTH];
                    Array.Copy(m_UserData, 0 + 6, bExpirtyDate, 0, EXPIRYDATE_LENGTH);

                    // 2-byte year
                    byte[] bYear = new byte[2];
                    Array.Copy(bExpirtyDate, 0, bYear, 0, 2);
                    // Int32.Parse throws on non-digit bytes, and the DateTime constructor throws
                    // on an invalid month or day; the catch below handles both.
                    Int32 iYear = 2000;
                    iYear += Int32.Parse(Encoding.ASCII.GetString(bYear));

                    // 2-byte month
                    byte[] bMonth = new byte[2];
                    Array.Copy(bExpirtyDate, 2, bMonth, 0, 2);
                    Int32 iMonth = Int32.Parse(Encoding.ASCII.GetString(bMonth));

                    // 2-byte literal date
                    byte[] bDate = new byte[2];
                    Array.Copy(bExpirtyDate, 4, bMonth, 0, 2);
                    Int32 iDate = Int32.Parse(Encoding.ASCII.GetString(bMonth));

                    // format to DateTime object
                    dtExpiryDate = new DateTime(iYear, iMonth, iDate);
                }
                catch
                {
                    // Any failure yields 1 January 1000, a value that shows the stored date could
                    // not be read.
                    dtExpiryDate = Convert.ToDateTime("1000/01/01");
                }

                return dtExpiryDate;
            }
        }

        /// <summary>
        /// Bytes 12-23 of the user data, shown both as hex pairs and as ASCII text, separated by ":
        /// ".
        /// </summary>
        public string TPM_HWID
        {
            get
            {
                byte[] bHWID = new byte[HWID_LENGTH];
                Array.Copy(m_UserData, 0 + 12, bHWID, 0, HWID_LENGTH);
                return BitConverter.ToString(bHWID) + ": " + Encoding.ASCII.GetString(bHWID);
            }
        }

        /// <summary>
        /// Asks the NIC through native code on every read, filling a fresh 12-byte buffer pinned
        /// for the duration of the call.
        /// </summary>
        public unsafe string NIC_HWID
        {
            get
            {
                // get HWID from the network adapter
                byte[] bHWID = new byte[HWID_LENGTH];
                fixed (byte* pHWID = bHWID)
                {
                    GetHWIDFromNIC(pHWID);
                    return BitConverter.ToString(bHWID) + ": " + Encoding.ASCII.GetString(bHWID);
                }
            }
        }

        #endregion


        #region Public methods

        /// <summary>
        /// The success flag is set only after the native call returns. The catch rethrows, so the
        /// caller gets either true or the exception. The same pattern is used by InitTPMByDLL,
        /// SaveDataToTPM and SaveCertToTpm.
        /// </summary>
        public bool ClearAllTPM()
        {
            bool bClearSuccess;

            try
            {
                ClearAll();
                bClearSuccess = true;
            }

            catch
            {
                bClearSuccess = false;
                throw;
            }

            return bClearSuccess;            
        }

        public bool InitTPMByDLL()
        {
            bool bInitResult;

            try
            {
                InitTPM();
                bInitResult = true;
            }

            catch
            {
                bInitResult = false;
                throw;
            }

            return bInitResult;
        }

        /// <summary>
        /// Pins m_bHWID so native code can write into it, and fills the buffer that HWID_Init
        /// decodes.
        /// </summary>
        public unsafe void GetHWID_Init()
        {
            fixed (byte* bHWID = m_bHWID)
            {
                try
                {
                    // get HWID from the network adapter
                    GetHWIDFromNIC(bHWID);
                }

                catch
                {
                    throw;
                }
            }       
        }

        public bool SaveDataToTPM(byte[] UserData)
        {
            bool bResult;

            try
            {
                SaveUserDataToTPM(UserData);
                bResult = true;
            }

            catch
            {
                bResult = false;
                throw;
            }

            return bResult;
        }

        /// <summary>
        /// Passes Cert.Length as the size, so a null array throws before the native call is made.
        /// </summary>
        public bool SaveCertToTpm(byte[] Cert)
        {
            bool bResult;

            try
            {
                SaveCertToTPM(Cert, Cert.Length);
                bResult = true;
            }
            catch
            {
                bResult = false;
                throw;
            }

            return bResult;
        }

        /// <summary>
        /// Pins the 128-byte m_SS buffer while native code writes into it; SS shows its contents as
        /// hex afterwards.
        /// </summary>
        public unsafe void GetSS()
        {
            fixed (byte* bSS = m_SS)
            {
                try
                {
                    ReadSSFromTPM(bSS);
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Must run before TDSvrPublicKey, RootPublicKey or PubKeyPartition give TPM data; until
        /// then they return zeros.
        /// </summary>
        public unsafe void GetPublicKeyParitition()
        {
            fixed (byte* PublicKeyPartition = m_PublicKeyPartition)
            {
                try
                {
                    ReadPubKeyPartitionFromTPM(PublicKeyPartition);
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Fills the 24-byte buffer that BootTick, BootCount, ExpiryDate and TPM_HWID decode.
        /// </summary>
        public unsafe void GetUserData()
        {
            fixed (byte* pbUserdata = m_UserData)
            {
                try
                {
                    ReadDataFromTPM(pbUserdata);
                }
                catch
                {
                    throw;
                }
            }            
        }

        /// <summary>
        /// Fills the 541-byte buffer shown by Cert.
        /// </summary>
        public unsafe void GetCert()
        {
            fixed (byte* pbCert = m_Cert)
            {
                try
                {
                    ReadCertFromTPM(pbCert);
                }
                catch
                {
                    throw;
                }
            }
        }

        #endregion
    }
}
