// スタンドイン: ネイティブOMLライブラリ（機器通信）とCランタイムの呼び出し。
// 常に接続済みで全要求を受け付ける機器（接続だけは初期化の後）を、メモリ上の小さなファイルツリーで模擬する。
// 非同期要求の結果は、本物と同じくウィンドウメッセージ 32868 で owner ウィンドウへ通知する
// （WParam: 状態、LParam: 32bit に収まるアドレスの結果構造体、または進捗）。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

public static unsafe class OmlApi
{
    /// <summary>完了通知メッセージ</summary>
    public const int WM_OML = 32868;

    private const int OK = 0, NG = 20, NOTFOUND = 91, SEND = 120;

    /// <summary>記憶容量（模擬）</summary>
    private const ulong TOTAL_SIZE = 64UL * 1024 * 1024;
    private const uint CLUSTER_SIZE = 4096;

    /// <summary>機器1台分の状態</summary>
    private class Device
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "" };
        public readonly Dictionary<string, string> CNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string CurrentPath = "";
        public byte[] UserId = new byte[tagUSER_ID_T.SIZE];
    }

    private static readonly Dictionary<IntPtr, Device> devices = new Dictionary<IntPtr, Device>();

    private static Device Of(tagOML* oml)
    {
        lock (devices)
        {
            if (!devices.TryGetValue((IntPtr)oml, out var d)) { devices[(IntPtr)oml] = d = new Device(); }
            return d;
        }
    }

    private static string Norm(string path) => (path ?? "").Replace('\\', '/').Trim('/');

    private static void Clear(byte* p, int size)
    {
        for (int i = 0; i < size; i++) { p[i] = 0; }
    }

    private static string Str(sbyte* p) => p == null ? "" : new string(p);

    #region C ランタイム
    /// <summary>
    /// The block is zero-filled here, unlike C++ operator new, which leaves the storage
    /// uninitialized.
    /// </summary>
    public static void* @new(uint size)
    {
        IntPtr p = Marshal.AllocHGlobal((int)size);
        Clear((byte*)p, (int)size);
        return (void*)p;
    }

    public static void delete(void* p, uint size)
    {
        if (p != null) { Marshal.FreeHGlobal((IntPtr)p); }
    }

    [DllImport("libc", EntryPoint = "fopen")]
    private static extern IntPtr c_fopen(string name, string mode);

    [DllImport("libc", EntryPoint = "fclose")]
    private static extern int c_fclose(IntPtr fp);

    [DllImport("libc", EntryPoint = "fread")]
    private static extern UIntPtr c_fread(byte[] buffer, UIntPtr size, UIntPtr count, IntPtr fp);

    public static _iobuf* fopen(string name, string mode) => (_iobuf*)c_fopen(name, mode);

    /// <summary>
    /// A null stream gives -1 here, whereas passing null to C's fclose is undefined behaviour.
    /// </summary>
    public static int fclose(_iobuf* fp) => fp == null ? -1 : c_fclose((IntPtr)fp);

    /// <summary>文字列を ANSI で固定長バッファへコピーする（終端を含めて size 以内）</summary>
    public static void ConvertString(string s, sbyte* dest, uint size)
    {
        byte[] bytes = Encoding.Default.GetBytes(s ?? "");
        int n = (int)Math.Min((uint)bytes.Length, size - 1);
        for (int i = 0; i < n; i++) { dest[i] = (sbyte)bytes[i]; }
        dest[n] = 0;
    }

    public static void __ExceptionPtrCopy(void* destination, void* source)
    {
        // Copies 8 raw bytes without touching any reference count, unlike MSVC's exception_ptr
        // copy, which shares a counted reference to the exception.
        Buffer.MemoryCopy(source, destination, 8, 8);
    }

    /// <summary>
    /// Only zeroes the first 8 bytes and releases nothing, unlike MSVC's version, which drops its
    /// reference to the exception.
    /// </summary>
    public static void __ExceptionPtrDestroy(void* target)
    {
        *(long*)target = 0;
    }
    #endregion

    #region 通知
    [DllImport("libc")]
    private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

    private const int SLOT_SIZE = 4096, SLOT_COUNT = 16;
    private static byte* slots;
    private static int nextSlot;

    /// <summary>結果構造体の置き場（WindowMessage の LParam は int なので 32bit 以下のアドレスに取る）</summary>
    private static byte* Slot()
    {
        lock (devices)
        {
            if (slots == null)
            {
                // PROT_READ|PROT_WRITE, MAP_PRIVATE|MAP_ANONYMOUS|MAP_32BIT
                slots = (byte*)mmap(IntPtr.Zero, (UIntPtr)(SLOT_SIZE * SLOT_COUNT), 0x3, 0x02 | 0x20 | 0x40, -1, IntPtr.Zero);
            }
            byte* p = slots + SLOT_SIZE * (nextSlot++ % SLOT_COUNT);
            Clear(p, SLOT_SIZE);
            return p;
        }
    }

    private static System.Reflection.MethodInfo postMessage;

    /// <summary>owner ウィンドウのメッセージキューへ通知を積む</summary>
    private static void Post(HWND__* owner, int state, int lParam)
    {
        if (postMessage == null)
        {
            // Mono の WinForms のメッセージキューへ積む（PostMessage(IntPtr, Msg, IntPtr, IntPtr)）
            postMessage = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")
                .GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                .First(m => m.Name == "PostMessage" && m.GetParameters().Length == 4);
        }
        Type msgType = postMessage.GetParameters()[1].ParameterType;
        postMessage.Invoke(null, new object[] { (IntPtr)owner, Enum.ToObject(msgType, WM_OML), (IntPtr)state, (IntPtr)lParam });
    }

    /// <summary>要求を受け付け、処理を別スレッドで行って結果を通知する</summary>
    private static int Accept(HWND__* owner, Func<(int state, int lParam)> work)
    {
        IntPtr h = (IntPtr)owner;
        Task.Run(() =>
        {
            var (state, lParam) = work();
            Post((HWND__*)h, state, lParam);
        });
        return 1;
    }

    private static int Accept(HWND__* owner, int state) => Accept(owner, () => (state, 0));
    #endregion

    #region OML
    public static int OML_Init(tagOML* oml, tagOML_TIMEOUTS_T* timeouts, tagOML_RETRY_T* retry)
    {
        Of(oml);
        return OK;
    }

    public static int OML_Deinit(tagOML* oml) => OK;

    /// <summary>接続要求（OML_Init で初期化していないOMLオブジェクトの要求は受け付けない）</summary>
    public static int OML_Connect(tagOML* oml, HWND__* owner)
    {
        lock (devices) { if (!devices.ContainsKey((IntPtr)oml)) { return 0; } }
        return Accept(owner, OK);
    }

    public static int OML_Disconnect(tagOML* oml, HWND__* owner) => Accept(owner, OK);

    public static int OML_IsSdAvailable(tagOML* oml, HWND__* owner) => Accept(owner, OK);

    public static int OML_Abort(tagOML* oml) => OK;

    public static int OML_GetCapacity(tagOML* oml, sbyte* media, HWND__* owner)
    {
        Device d = Of(oml);
        return Accept(owner, () =>
        {
            ulong used;
            lock (d) { used = (ulong)d.Files.Values.Sum(f => (long)((f.Length + CLUSTER_SIZE - 1) / CLUSTER_SIZE * CLUSTER_SIZE)); }
            var cap = (tagCAPACITY_T*)Slot();
            cap->ClusterSize = CLUSTER_SIZE;
            cap->UseSize = used;
            cap->UnuseSize = TOTAL_SIZE - used;
            return (OK, (int)cap);
        });
    }

    public static int OML_AuthChallenge(tagOML* oml, sbyte* media, tagAUTH_ID_T* authId, HWND__* owner) => Accept(owner, OK);

    public static int OML_AuthChallengeV2(tagOML* oml, sbyte* media, HWND__* owner)
    {
        long id = (long)oml;
        return Accept(owner, () =>
        {
            // 機器IDは機器（OMLオブジェクト）ごとに決まる値
            var dev = (tagDEVICE_ID_T*)Slot();
            for (int i = 0; i < tagDEVICE_ID_T.SIZE; i++) { dev->DeviceId[i] = (byte)(id >> (8 * (i % 8)) ^ i); }
            return (OK, (int)dev);
        });
    }

    public static int OML_UpdateAuthInfo(tagOML* oml, sbyte* media, tagAUTH_REG_T* authReg, HWND__* owner)
    {
        byte[] reg = new byte[tagAUTH_REG_T.SIZE];
        for (int i = 0; i < reg.Length; i++) { reg[i] = authReg->AuthReg[i]; }
        return Accept(owner, () =>
        {
            var auth = (tagAUTH_ID_T*)Slot();
            for (int i = 0; i < tagAUTH_ID_T.SIZE; i++) { auth->AuthId[i] = (byte)(reg[i] ^ reg[i + tagAUTH_ID_T.SIZE]); }
            return (OK, (int)auth);
        });
    }

    public static int OML_SetPath(tagOML* oml, sbyte* path, int isNoCreate, HWND__* owner)
    {
        Device d = Of(oml);
        string p = Norm(Str(path));
        return Accept(owner, () =>
        {
            lock (d)
            {
                if (!d.Folders.Contains(p))
                {
                    if (isNoCreate != 0) { return (NG, 0); }
                    for (string f = p; f.Length > 0; f = f.Contains('/') ? f.Substring(0, f.LastIndexOf('/')) : "") { d.Folders.Add(f); }
                }
                d.CurrentPath = p;
            }
            return (OK, 0);
        });
    }

    public static int OML_GetList(tagOML* oml, sbyte* path, HWND__* owner)
    {
        Device d = Of(oml);
        string p = Norm(Str(path));
        return Accept(owner, () =>
        {
            string[] names;
            lock (d)
            {
                if (!d.Folders.Contains(p)) { return (NG, 0); }
                string prefix = p.Length == 0 ? "" : p + "/";
                names = d.Folders.Where(f => f.Length > 0).Concat(d.Files.Keys)
                    .Where(e => e.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && e.Length > prefix.Length && !e.Substring(prefix.Length).Contains('/'))
                    .Select(e => e.Substring(prefix.Length)).OrderBy(e => e).ToArray();
            }
            byte[] text = Encoding.Default.GetBytes(string.Join("\n", names));
            byte* buf = Slot();
            Marshal.Copy(text, 0, (IntPtr)buf, Math.Min(text.Length, SLOT_SIZE - 1));
            return (OK, (int)buf);
        });
    }

    public static int OML_GetCName(tagOML* oml, sbyte* path, HWND__* owner)
    {
        Device d = Of(oml);
        string p = Norm(Str(path));
        return Accept(owner, () =>
        {
            string cname;
            lock (d) { if (!d.CNames.TryGetValue(p, out cname)) { return (NG, 0); } }
            var c = (tagCNAME_T*)Slot();
            ConvertString(cname, c->CName, tagCNAME_T.SIZE);
            return (OK, (int)c);
        });
    }

    public static int OML_Remove(tagOML* oml, sbyte* entry, HWND__* owner)
    {
        Device d = Of(oml);
        string p = Norm(Str(entry));
        return Accept(owner, () =>
        {
            lock (d)
            {
                if (d.Files.Remove(p)) { return (OK, 0); }
                if (p.Length == 0 || !d.Folders.Contains(p)) { return (NOTFOUND, 0); }
                string prefix = p + "/";
                foreach (string f in d.Files.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList()) { d.Files.Remove(f); }
                d.Folders.RemoveWhere(f => f.Equals(p, StringComparison.OrdinalIgnoreCase) || f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                d.CNames.Remove(p);
            }
            return (OK, 0);
        });
    }

    public static int OML_FormatSd(tagOML* oml, HWND__* owner)
    {
        Device d = Of(oml);
        return Accept(owner, () =>
        {
            lock (d) { d.Files.Clear(); d.Folders.Clear(); d.Folders.Add(""); d.CNames.Clear(); d.CurrentPath = ""; }
            return (OK, 0);
        });
    }

    public static int OML_SetUserId(tagOML* oml, tagUSER_ID_T* userId, HWND__* owner)
    {
        Device d = Of(oml);
        lock (d) { for (int i = 0; i < tagUSER_ID_T.SIZE; i++) { d.UserId[i] = userId->UserId[i]; } }
        return Accept(owner, OK);
    }

    public static int OML_GetUserId(tagOML* oml, HWND__* owner)
    {
        Device d = Of(oml);
        return Accept(owner, () =>
        {
            var u = (tagUSER_ID_T*)Slot();
            lock (d) { for (int i = 0; i < tagUSER_ID_T.SIZE; i++) { u->UserId[i] = d.UserId[i]; } }
            return (OK, (int)u);
        });
    }

    private static int StartContents(tagOML* oml, sbyte* path, string cname, HWND__* owner)
    {
        Device d = Of(oml);
        string p = Norm(Str(path));
        return Accept(owner, () =>
        {
            lock (d)
            {
                for (string f = p; f.Length > 0; f = f.Contains('/') ? f.Substring(0, f.LastIndexOf('/')) : "") { d.Folders.Add(f); }
                d.CNames[p] = cname;
                d.CurrentPath = p;
            }
            return (OK, 0);
        });
    }

    public static int OML_StartContents(tagOML* oml, sbyte* path, tagCNAME_T* cname, tagXORSEED_T* xorSeed, HWND__* owner)
        => StartContents(oml, path, new string(cname->CName), owner);

    public static int OML_StartContentsV2(tagOML* oml, sbyte* path, tagCNAME_V2_T* cname, tagXORSEED_T* xorSeed, int enabledCname, int isXorEncrypt, HWND__* owner)
        => StartContents(oml, path, enabledCname != 0 ? new string(cname->FuncName) : "", owner);

    public static int OML_EndContents(tagOML* oml, HWND__* owner, int asCancel) => Accept(owner, OK);

    /// <summary>ファイルを読み込み、SEND で進捗(%)を通知してから、現在のフォルダに保存する</summary>
    public static int OML_Send(tagOML* oml, _iobuf* fp, sbyte* mdsrKey, int isMdsrNew, int isXorEncrypt, sbyte* destName, HWND__* owner)
    {
        Device d = Of(oml);
        string dest = Norm(Str(destName));
        IntPtr file = (IntPtr)fp;
        IntPtr h = (IntPtr)owner;
        Task.Run(() =>
        {
            var data = new List<byte>();
            byte[] buf = new byte[16 * 1024];
            int n;
            while ((n = (int)c_fread(buf, (UIntPtr)1, (UIntPtr)buf.Length, file)) > 0)
            {
                data.AddRange(buf.Take(n));
            }
            // 8 KB 送るごとに進捗を通知する
            for (int sent = Math.Min(8192, data.Count); ; sent = Math.Min(sent + 8192, data.Count))
            {
                Post((HWND__*)h, SEND, data.Count == 0 ? 100 : (int)(sent * 100L / data.Count));
                if (sent >= data.Count) { break; }
            }
            lock (d) { d.Files[(d.CurrentPath.Length == 0 ? "" : d.CurrentPath + "/") + dest] = data.ToArray(); }
            Post((HWND__*)h, OK, 0);
        });
        return 1;
    }

    /// <summary>機器上のファイルを受信する（進捗のみ通知）</summary>
    public static int OML_Recv(tagOML* oml, sbyte* srcName, HWND__* owner)
    {
        Device d = Of(oml);
        string p = Norm(Str(srcName));
        IntPtr h = (IntPtr)owner;
        Task.Run(() =>
        {
            bool exists;
            lock (d) { exists = d.Files.ContainsKey(p) || d.Files.ContainsKey((d.CurrentPath.Length == 0 ? "" : d.CurrentPath + "/") + p); }
            if (exists) { Post((HWND__*)h, SEND, 100); }
            Post((HWND__*)h, exists ? OK : NG, 0);
        });
        return 1;
    }
    #endregion
}
