/*
 * Custom install step that the setup runs because of RunInstaller(true). On Windows with major
 * version 6 or higher, it silently runs the DPInst driver installer from the setup source
 * directory, choosing the x64 or vista folder by OS bitness. It makes at most two attempts. Exit
 * code 256 ends the loop as success; any other code shows a message, and a second failure throws
 * InstallException, which aborts the installation. If DPInst.exe is absent or Windows is older, no
 * drivers are installed and the installation carries on. Uninstall, Rollback and Commit only defer
 * to the base class.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace TorveTia
{
    /// <summary>
    /// インストーラクラス
    /// </summary>
    [RunInstallerAttribute(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        /// <summary>
        /// インストール時の処理
        /// </summary>
        /// <param name="stateSaver">インストール時情報を復元するためのディクショナリ</param>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // SouceDirを取得
            string sourceDir = Context.Parameters["SourceDir"];

            // OSがVISTA以上であるか
            if (Environment.OSVersion.Version.Major >= 6) {
                // ドライバインストーラのパス
                string drivePath = string.Empty;
                // 64bitOSの場合
                if (Environment.Is64BitOperatingSystem) {
                    // sourceDir is joined without a separator, so SourceDir must end with a
                    // backslash; for example, "C:\Setup\" gives "C:\Setup\drivers\x64\DPInst.exe".
                    drivePath = sourceDir + @"drivers\x64\DPInst.exe";
                }
                else {// vista
                    // Every 32-bit system with major version 6 or higher uses the vista folder.
                    drivePath = sourceDir + @"drivers\vista\DPInst.exe";
                }

                // ドライバのインストールタスクを実行する
                if (File.Exists(drivePath)) {
                    // Trace: a failure on i = 0 shows the message and retries; a failure on i = 1
                    // shows it again and then throws.
                    for (int i = 0; i < 2; i++) {
                        // インストール作業
                        using Process prc = Process.Start(drivePath, "/sw");
                        // The wait is required before ExitCode can be read.
                        prc.WaitForExit();
                        // ドライバインストールに成功している
                        if (prc.ExitCode == 256) {
                            // Only 256 counts as success; every other code, including 0, is
                            // treated as a failure.
                            break;
                        }
                        else { //ドライバのインストールに失敗したとき
                            // The title carries the exit code, so code 2 appends " (コード: 2)".
                            MessageBox.Show(Properties.Resources.CELW0008,
                                                          Properties.Resources.CELW0009 + " (コード: " + prc.ExitCode + ")", MessageBoxButtons.OK, MessageBoxIcon.Asterisk,
                                                          MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

                            if (i == 1) {
                                // An InstallException thrown from Install makes the installer roll
                                // back the whole installation.
                                throw new InstallException(Properties.Resources.CELW0010);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// アンインストール時の処理
        /// </summary>
        /// <param name="stateSaver">インストール時情報を復元するためのディクショナリ</param>
        public override void Uninstall(IDictionary stateSaver)
        {
            // Nothing is removed here beyond what the base class does, so installed drivers stay
            // in place.
            base.Uninstall(stateSaver);
            
        }

        /// <summary>
        /// インストールのロールバック処理
        /// </summary>
        /// <param name="stateSaver">インストール時情報を復元するためのディクショナリ</param>
        public override void Rollback(IDictionary stateSaver)
        {
            base.Rollback(stateSaver);
   
        }

        /// <summary>
        /// インストールの確定
        /// </summary>
        /// <param name="stateSaver">インストール時情報を復元するためのディクショナリ</param>
        public override void Commit(IDictionary stateSaver)
        {
            base.Commit(stateSaver);
        }
    }
}
