/*
 * Managed mirrors of native OML structs, used by OmlNet to pass settings and data in and to read
 * results out. Each class has an empty constructor for building input and an unsafe constructor
 * that copies a native struct field by field. Classes other than REF_CAPACITY_T and
 * REF_DEVICE_ID_T also have CopyTo, which writes the fields into a struct the caller supplies,
 * typically a local taken by address just before a native call. Byte arrays start at the struct's
 * SIZE, and text is held as strings passed through OmlApi.ConvertString.
 */
namespace OmlNetWrappers {
    /// <summary>
    /// 容量情報（tagCAPACITY_T）
    /// </summary>
    public class REF_CAPACITY_T {
        /// <summary>
        /// The cluster size is 32-bit while the used and free sizes are 64-bit, so those totals can
        /// exceed what a uint holds.
        /// </summary>
        public uint ClusterSize;
        public ulong UseSize;
        public ulong UnuseSize;

        public REF_CAPACITY_T() { }

        public unsafe REF_CAPACITY_T(tagCAPACITY_T* p) {
            ClusterSize = p->ClusterSize;
            UseSize = p->UseSize;
            UnuseSize = p->UnuseSize;
        }
    }

    /// <summary>
    /// 機器ID（tagDEVICE_ID_T）
    /// </summary>
    public class REF_DEVICE_ID_T {
        /// <summary>
        /// No CopyTo exists here, so this class only carries values out of a native struct.
        /// </summary>
        public byte[] DeviceId = new byte[tagDEVICE_ID_T.SIZE];

        public REF_DEVICE_ID_T() { }

        public unsafe REF_DEVICE_ID_T(tagDEVICE_ID_T* p) {
            // The field initializer has already run, so DeviceId has SIZE elements and every index
            // here is in range.
            for (int i = 0; i < tagDEVICE_ID_T.SIZE; i++) { DeviceId[i] = p->DeviceId[i]; }
        }
    }

    /// <summary>
    /// 認証ID（tagAUTH_ID_T）
    /// </summary>
    public class REF_AUTH_ID_T {
        public byte[] AuthId = new byte[tagAUTH_ID_T.SIZE];

        public REF_AUTH_ID_T() { }

        public unsafe REF_AUTH_ID_T(tagAUTH_ID_T* p) {
            for (int i = 0; i < tagAUTH_ID_T.SIZE; i++) { AuthId[i] = p->AuthId[i]; }
        }

        internal unsafe void CopyTo(tagAUTH_ID_T* p) {
            // Stops at the shorter of SIZE and the array: a 3-byte AuthId writes only the first 3
            // bytes and leaves the rest of the struct as it was, while bytes past SIZE are
            // ignored.
            for (int i = 0; i < tagAUTH_ID_T.SIZE && i < AuthId.Length; i++) { p->AuthId[i] = AuthId[i]; }
        }
    }

    /// <summary>
    /// 認証登録情報（tagAUTH_REG_T）
    /// </summary>
    public class REF_AUTH_REG_T {
        public byte[] AuthReg = new byte[tagAUTH_REG_T.SIZE];

        public REF_AUTH_REG_T() { }

        public unsafe REF_AUTH_REG_T(tagAUTH_REG_T* p) {
            for (int i = 0; i < tagAUTH_REG_T.SIZE; i++) { AuthReg[i] = p->AuthReg[i]; }
        }

        internal unsafe void CopyTo(tagAUTH_REG_T* p) {
            // Same bound as REF_AUTH_ID_T.CopyTo: only the smaller of SIZE and AuthReg.Length
            // bytes are written.
            for (int i = 0; i < tagAUTH_REG_T.SIZE && i < AuthReg.Length; i++) { p->AuthReg[i] = AuthReg[i]; }
        }
    }

    /// <summary>
    /// コンテンツ名（tagCNAME_T）
    /// </summary>
    public class REF_CNAME_T {
        public string CName = "";

        public REF_CNAME_T() { }

        public unsafe REF_CNAME_T(tagCNAME_T* p) {
            // new string(sbyte*) reads up to the first zero byte, so the native field must be
            // zero-terminated within its buffer.
            CName = new string(p->CName);
        }

        internal unsafe void CopyTo(tagCNAME_T* p) {
            OmlApi.ConvertString(CName, p->CName, tagCNAME_T.SIZE);
        }
    }

    /// <summary>
    /// コンテンツ名 V2（tagCNAME_V2_T）
    /// </summary>
    public class REF_CNAME_V2_T {
        public string FuncNum = "";
        public string FuncName = "";
        public string Version = "";

        public REF_CNAME_V2_T() { }

        public unsafe REF_CNAME_V2_T(tagCNAME_V2_T* p) {
            FuncNum = new string(p->FuncNum);
            FuncName = new string(p->FuncName);
            Version = new string(p->Version);
        }

        internal unsafe void CopyTo(tagCNAME_V2_T* p) {
            OmlApi.ConvertString(FuncNum, p->FuncNum, tagCNAME_V2_T.SIZE);
            OmlApi.ConvertString(FuncName, p->FuncName, tagCNAME_V2_T.SIZE);
            OmlApi.ConvertString(Version, p->Version, tagCNAME_V2_T.SIZE);
        }
    }

    /// <summary>
    /// ユーザーID（tagUSER_ID_T）
    /// </summary>
    public class REF_USER_ID_T {
        public byte[] UserId = new byte[tagUSER_ID_T.SIZE];

        public REF_USER_ID_T() { }

        public unsafe REF_USER_ID_T(tagUSER_ID_T* p) {
            for (int i = 0; i < tagUSER_ID_T.SIZE; i++) { UserId[i] = p->UserId[i]; }
        }

        internal unsafe void CopyTo(tagUSER_ID_T* p) {
            // Same bound as REF_AUTH_ID_T.CopyTo: only the smaller of SIZE and UserId.Length bytes
            // are written.
            for (int i = 0; i < tagUSER_ID_T.SIZE && i < UserId.Length; i++) { p->UserId[i] = UserId[i]; }
        }
    }

    /// <summary>
    /// XOR暗号の種（tagXORSEED_T）
    /// </summary>
    public class REF_XORSEED_T {
        public byte[] Seed = new byte[tagXORSEED_T.SIZE];

        public REF_XORSEED_T() { }

        public unsafe REF_XORSEED_T(tagXORSEED_T* p) {
            for (int i = 0; i < tagXORSEED_T.SIZE; i++) { Seed[i] = p->Seed[i]; }
        }

        internal unsafe void CopyTo(tagXORSEED_T* p) {
            // Same bound as REF_AUTH_ID_T.CopyTo: only the smaller of SIZE and Seed.Length bytes
            // are written.
            for (int i = 0; i < tagXORSEED_T.SIZE && i < Seed.Length; i++) { p->Seed[i] = Seed[i]; }
        }
    }

    /// <summary>
    /// タイムアウト値（tagOML_TIMEOUTS_T、単位は秒）
    /// </summary>
    public class REF_OML_TIMEOUTS_T {
        /// <summary>
        /// Each timeout is an sbyte, so it ranges from -128 to 127; the example's 127 is the
        /// largest value it can hold.
        /// </summary>
        public sbyte Connect;
        public sbyte Disconnect;
        public sbyte Put;
        public sbyte Get;
        public sbyte SetPath;
        public sbyte PutAbort;
        public sbyte GetAbort;
        public sbyte PutCmdRemove;
        public sbyte PutCmdSdFormat;
        public sbyte GetCmdAuthInfo;

        public REF_OML_TIMEOUTS_T() { }

        public unsafe REF_OML_TIMEOUTS_T(tagOML_TIMEOUTS_T* p) {
            Connect = p->Connect; Disconnect = p->Disconnect; Put = p->Put; Get = p->Get; SetPath = p->SetPath;
            PutAbort = p->PutAbort; GetAbort = p->GetAbort; PutCmdRemove = p->PutCmdRemove;
            PutCmdSdFormat = p->PutCmdSdFormat; GetCmdAuthInfo = p->GetCmdAuthInfo;
        }

        /// <summary>
        /// Writes all ten fields, so one never set on this object, such as PutCmdRemove in the
        /// example, goes in as 0.
        /// </summary>
        internal unsafe void CopyTo(tagOML_TIMEOUTS_T* p) {
            p->Connect = Connect; p->Disconnect = Disconnect; p->Put = Put; p->Get = Get; p->SetPath = SetPath;
            p->PutAbort = PutAbort; p->GetAbort = GetAbort; p->PutCmdRemove = PutCmdRemove;
            p->PutCmdSdFormat = PutCmdSdFormat; p->GetCmdAuthInfo = GetCmdAuthInfo;
        }
    }

    /// <summary>
    /// リトライ設定（tagOML_RETRY_T、時間はミリ秒）
    /// </summary>
    public class REF_OML_RETRY_T {
        public uint PktIoTimeout;
        /// <summary>
        /// Retry counts are bytes from 0 to 255 while times are uint milliseconds; the example's
        /// 255 is the largest count.
        /// </summary>
        public byte PktRetry;
        public uint PktRetryDelay;
        public uint ObexPacketTimeout;
        public byte ObexRetry;
        public uint ObexRetryDelay;
        public byte ObexPktNumRetry;

        public REF_OML_RETRY_T() { }

        public unsafe REF_OML_RETRY_T(tagOML_RETRY_T* p) {
            PktIoTimeout = p->PktIoTimeout; PktRetry = p->PktRetry; PktRetryDelay = p->PktRetryDelay;
            ObexPacketTimeout = p->ObexPacketTimeout; ObexRetry = p->ObexRetry; ObexRetryDelay = p->ObexRetryDelay;
            ObexPktNumRetry = p->ObexPktNumRetry;
        }

        /// <summary>
        /// Writes all seven fields; ObexRetryDelay, not set in the example, goes in as 0.
        /// </summary>
        internal unsafe void CopyTo(tagOML_RETRY_T* p) {
            p->PktIoTimeout = PktIoTimeout; p->PktRetry = PktRetry; p->PktRetryDelay = PktRetryDelay;
            p->ObexPacketTimeout = ObexPacketTimeout; p->ObexRetry = ObexRetry; p->ObexRetryDelay = ObexRetryDelay;
            p->ObexPktNumRetry = ObexPktNumRetry;
        }
    }
}
