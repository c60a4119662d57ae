// 例: Mono の installutil はインストーラの Context を設定しないので、ここでその役をする。
// 使い方: MONO_IOMAP=all mono InstallerHost.exe ソースフォルダ/ （末尾の / が要る。drivers/x64/DPInst.exe を探す）
using System;
using System.Collections;
using System.Configuration.Install;

namespace InstallerHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var installer = new TorveTia.Installer { Context = new InstallContext() };
            installer.Context.Parameters["SourceDir"] = System.IO.Path.GetFullPath(args[0]);
            try
            {
                // Only Install is called; installutil also runs Commit after a successful install
                // and Rollback after a failed one.
                installer.Install(new Hashtable());
                Console.WriteLine("インストールしました");
                return 0;
            }
            catch (InstallException ex)
            {
                Console.WriteLine("インストールを中止しました: " + ex.Message);
                return 1;
            }
        }
    }
}
