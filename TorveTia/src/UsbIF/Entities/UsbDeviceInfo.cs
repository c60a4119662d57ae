using System.Collections.Generic;

namespace TorveTia.UsbIF.Entities
{
    /// <summary>
    /// USB機器情報
    /// </summary>
    public class UsbDeviceInfo
    {
        /// <summary>
        /// This is non-nullable and starts at 0, unlike the storage sizes. A zero here cannot be
        /// told apart from "not yet read".
        /// </summary>
        ulong _InternalClusterSize = 0;
        /// <summary>
        /// 内蔵SD のクラスターサイズ
        /// </summary>
        public ulong InternalClusterSize { get => _InternalClusterSize; set => _InternalClusterSize = value; }

        /// <summary>
        /// Null means not yet read. Used plus unused equals cluster size × cluster count. For
        /// example, 4096 × 1000 = 4,096,000, so 3,000,000 used leaves 1,096,000 unused.
        /// </summary>
        ulong? _InternalStorageUseSize = null;
        /// <summary>
        /// 内蔵SD の使用容量（使用容量+余剰容量=クラスターサイズ×クラスター数）
        /// </summary>
        public ulong? InternalStorageUseSize { get => _InternalStorageUseSize; set => _InternalStorageUseSize = value; }

        /// <summary>
        /// Null means not yet read. It pairs with InternalStorageUseSize, and both are needed to
        /// recover the total capacity.
        /// </summary>
        ulong? _InternalStorageUnuseSize = null;
        /// <summary>
        /// 内蔵SD の非使用容量
        /// </summary>
        public ulong? InternalStorageUnuseSize { get => _InternalStorageUnuseSize; set => _InternalStorageUnuseSize = value; }

        /// <summary>
        /// This is nullable but starts at 0, not null. HasValue is therefore true before any read.
        /// </summary>
        ulong? _SdcardClusterSize = 0;
        /// <summary>
        /// 外部SD のクラスターサイズ
        /// </summary>
        public ulong? SdcardClusterSize { get => _SdcardClusterSize; set => _SdcardClusterSize = value; }

        /// <summary>
        /// 外部SD の使用容量
        /// </summary>
        public ulong? SdcardStorageUseSize { get; set; }

        /// <summary>
        /// 外部SD の非使用容量
        /// </summary>
        public ulong? SdcardStorageUnuseSize { get; set; }

        /// <summary>
        /// This stays false until device information has been read.
        /// </summary>
        bool _IsInstalledSdcard = false;

        /// <summary>
        /// 外部SD の搭載状態
        /// </summary>
        public bool IsInstalledSdcard { get => _IsInstalledSdcard; set => _IsInstalledSdcard = value; }

        /// <summary>
        /// This stays false until read. Only meaningful when IsInstalledSdcard is true.
        /// </summary>
        bool _IsAuthenticatedSdcard = false;
        /// <summary>
        /// 外部SD の認証状態
        /// </summary>
        public bool IsAuthenticatedSdcard { get => _IsAuthenticatedSdcard; set => _IsAuthenticatedSdcard = value; }

        /// <summary>
        /// デバイスID
        /// </summary>
        public string DeviceId { get; set; } = "";

        /// <summary>
        /// ファームウェアバージョン
        /// </summary>
        public string FirmwareVersion { get; set; } = "";

        /// <summary>
        /// 機種名
        /// </summary>
        public string InternalModelName { get; set; } = "";

        /// <summary>
        /// 機器ストレージ状況、追加コンテンツ
        /// </summary>
        public List<Params.InstalledAddContentInfoUSB> AddContents { get; set; } = new List<Params.InstalledAddContentInfoUSB>();
    }
}
