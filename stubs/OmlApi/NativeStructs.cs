// スタンドイン: ネイティブOMLライブラリとCランタイムの構造体（OmlNet が使うものだけ）。
using System.Runtime.InteropServices;

/// <summary>OMLオブジェクト（中身はライブラリだけが使う）</summary>
[StructLayout(LayoutKind.Sequential, Size = 50593)]
public struct tagOML { }

/// <summary>ウィンドウハンドル</summary>
public struct HWND__ { }

/// <summary>C ランタイムの FILE</summary>
public struct _iobuf { }

[StructLayout(LayoutKind.Sequential)]
public struct tagCAPACITY_T
{
    public uint ClusterSize;
    public ulong UseSize;
    public ulong UnuseSize;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct tagDEVICE_ID_T
{
    public const int SIZE = 24;
    public fixed byte DeviceId[SIZE];
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct tagAUTH_ID_T
{
    public const int SIZE = 16;
    public fixed byte AuthId[SIZE];
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct tagAUTH_REG_T
{
    public const int SIZE = 32;
    public fixed byte AuthReg[SIZE];
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct tagCNAME_T
{
    public const uint SIZE = 64;
    public fixed sbyte CName[(int)SIZE];
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct tagCNAME_V2_T
{
    public const uint SIZE = 64;
    public fixed sbyte FuncNum[(int)SIZE];
    public fixed sbyte FuncName[(int)SIZE];
    public fixed sbyte Version[(int)SIZE];
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct tagUSER_ID_T
{
    public const int SIZE = 16;
    public fixed byte UserId[SIZE];
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct tagXORSEED_T
{
    public const int SIZE = 16;
    public fixed byte Seed[SIZE];
}

[StructLayout(LayoutKind.Sequential)]
public struct tagOML_TIMEOUTS_T
{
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
}

[StructLayout(LayoutKind.Sequential)]
public struct tagOML_RETRY_T
{
    public uint PktIoTimeout;
    public byte PktRetry;
    public uint PktRetryDelay;
    public uint ObexPacketTimeout;
    public byte ObexRetry;
    public uint ObexRetryDelay;
    public byte ObexPktNumRetry;
}
