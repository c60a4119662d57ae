using System;

namespace TorveTia
{
    #region 共通のデータ型

    /// <summary>
    /// 進捗データ
    /// </summary>
    /// <param name="percent">進捗度</param>
    /// <param name="stage">ステージ</param>
    public delegate void GetProgressDelegate(int percent, int stage);

    #endregion

    #region usb

    /// <summary>
    /// 通信パケット ヘッダ部
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    unsafe public struct UsbPacketHeader
    {
        /// <summary>
        /// スタートコード
        /// </summary>
        public ushort startCode;

        /// <summary>
        /// コマンドコード
        /// </summary>
        public byte cmd;

        /// <summary>
        /// オプション
        /// </summary>
        public byte opt;

        /// <summary>
        /// パケットサイズ
        /// </summary>
        public ushort pktSize;
    }

    /// <summary>
    /// 通信パケット
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    unsafe public struct UsbPacket
    {
        /// <summary>
        /// スタートコード
        /// </summary>
        public ushort startCode;

        /// <summary>
        /// コマンドコード
        /// </summary>
        public byte cmd;

        /// <summary>
        /// オプション
        /// </summary>
        public byte opt;

        /// <summary>
        /// パケットサイズ
        /// </summary>
        public ushort pktSize;

        /// <summary>
        /// 受信サイズ
        /// </summary>
        public uint recvSize;
    }
    #endregion // usb

    #region 申請ライブラリ(DLL→VBAのデータ形式)

    /// <summary>
    /// USBデバイス通知種別
    /// </summary>
    internal enum VucNoify : int
    {
        /// <summary>
        /// Values follow declaration order: DeviceRemove = 0, DeviceArrival = 1, DeviceEnum = 2.
        /// The enum is backed by int, so inserting or reordering members changes the numbers every
        /// comparison depends on.
        /// </summary>
        DeviceRemove,
        /// <summary>
        /// Keep this member at 1. Its position fixes its value.
        /// </summary>
        DeviceArrival,
        /// <summary>
        /// Keep this member last at 2. Add any new kinds after it so existing values stay the same.
        /// </summary>
        DeviceEnum
    }

    /// <summary>
    /// USBデバイスステータス
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    unsafe public struct VucDeviceStatus
    {
        /// <summary>
        /// USB機器の通信速度（3：高速 / 2：標準 / 1：低速）
        /// </summary>
        public uint speed;

        /// <summary>
        /// USB Bulk-INパイプ最大パケットサイズ
        /// </summary>
        public uint bulkInMaxPacketSize;

        /// <summary>
        /// USB Bulk-OUTパイプ最大パケットサイズ
        /// </summary>
        public uint bulkOutMaxPacketSize;

        /// <summary>
        /// USB Bulk-INパイプ1回の最大データ転送サイズ（Byte）
        /// </summary>
        public uint bulkInPipeMaxTransferSize;

        /// <summary>
        /// USB Bulk-OUTパイプ1回の最大データ転送サイズ（Byte）
        /// </summary>
        public uint bulkOutPipeMaxTransferSize;

        /// <summary>
        /// USBデバイスディスクリプタ
        /// </summary>
        public VucUsbDeviceDescriptor deviceDesc;
    }

    /// <summary>
    /// USBデバイスディスクリプタ
    /// </summary>
    unsafe public struct VucUsbDeviceDescriptor
    {
        /// <summary>
        /// ディスクリプタの長さ（18バイト）
        /// </summary>
        public byte bLength;

        /// <summary>
        /// デバイスディスクリプタ（01h 固定）
        /// </summary>
        public byte bDescriptorType;

        /// <summary>
        /// USBの規格
        /// </summary>
        public ushort bcdUSB;

        /// <summary>
        /// USBデバイスクラス
        /// </summary>
        public byte bDeviceClass;

        /// <summary>
        /// USBデバイスサブクラス
        /// </summary>
        public byte bDeviceSubClass;

        /// <summary>
        /// USBデバイスプロトコル
        /// </summary>
        public byte bDeviceProtocol;

        /// <summary>
        /// エンドポイントゼロの最大パケットサイズ（8, 16, 32, 64）
        /// </summary>
        public byte bMaxPacketSize0;

        /// <summary>
        /// ベンダーID
        /// </summary>
        public ushort idVendor;

        /// <summary>
        /// 製品ID
        /// </summary>
        public ushort idProduct;

        /// <summary>
        /// 装置出荷時リリース番号
        /// </summary>
        public ushort bcdDevice;

        /// <summary>
        /// 製造元の会社名・製造会社名などによるカスタムストリングディスクリプタへのインデックス
        /// </summary>
        public byte iManufacturer;

        /// <summary>
        /// 製品名などによるストリングディスクリプタへのインデックス
        /// </summary>
        public byte iProduct;

        /// <summary>
        /// 装置シリアル番号ストリングディスクリプタへのインデックス
        /// </summary>
        public byte iSerialNumber;

        /// <summary>
        /// 代替設定のコンフィグディスクリプタ数
        /// </summary>
        public byte bNumConfigurations;
    }

    #endregion
}
