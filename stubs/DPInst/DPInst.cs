// スタンドイン: Windows のドライバインストーラ DPInst.exe。ドライバは入れず、環境変数 DPINST_EXIT_CODE の値（既定 1）で終わる。
// Linux の終了コードは 8 ビットなので、成功を表す 256 は返せない。
using System;

namespace DPInst
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int.TryParse(Environment.GetEnvironmentVariable("DPINST_EXIT_CODE"), out int code);
            Console.WriteLine("DPInst " + string.Join(" ", args) + " -> " + (code == 0 ? 1 : code));
            return code == 0 ? 1 : code;
        }
    }
}
