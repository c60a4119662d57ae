using System.Collections.Generic;
using System.IO;

namespace TorveTia.Params
{
    /// <summary>
    /// This holds the buffers and streams for one file download.
    /// </summary>
    public class DownloadFileRequestState
    {
        /// <summary>
        /// 全データ
        /// </summary>
        public List<byte> AllBytes { get; private set; }

        /// <summary>
        /// レスポンスストリーム
        /// </summary>
        public Stream Stream { get; set; }

        /// <summary>
        /// ファイル書き込みストリーム
        /// </summary>
        public Stream WriteStream { get; set; }

        /// <summary>
        /// ファイルの読み出された内容
        /// </summary>
        public byte[] Bytes { get; set; }

        /// <summary>
        /// リクエストURL
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// ファイルのLength
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// AllBytes has a private setter and is created only here. Callers append to it and never
        /// replace it.
        /// </summary>
        public DownloadFileRequestState()
        {
            // Starts empty, so code that reads AllBytes before any data arrives gets zero items
            // instead of null.
            AllBytes = new List<byte>();
        }
    }
}
