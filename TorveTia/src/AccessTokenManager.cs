/*
 * Stores, reads and clears per-host tokens as Gecko user preferences under keys of the form
 * "edulib.Authorization.{host}.{name}". Each write is saved at once to the preferences file. Every
 * operation runs on the UI thread through UIThreadCtrl.Invoke, which blocks the caller until the
 * delegate finishes. UIThreadCtrl and PreferencesFilename must therefore be set before the first
 * call. Removal stores an empty string instead of deleting the key, so a read after Remove returns
 * an empty string.
 */
using Gecko;
using System.Windows.Forms;

namespace TorveTia
{
    /// <summary>
    /// アクセストークン管理クラス
    /// </summary>
    static class AccessTokenManager
    {
        /// <summary>
        /// 環境設定ファイル名
        /// </summary>
        public static string PreferencesFilename { private get; set; }

        /// <summary>
        /// UIを操作できるスレッドのコントロール
        /// </summary>
        public static Control UIThreadCtrl { private get; set; }

        /// <summary>
        /// トークン追加
        /// </summary>
        /// <param name="host">HOST名</param>
        /// <param name="name">名前</param>
        /// <param name="value">値</param>
        public static void Add(string host, string name, string value)
        {
            // UIを操作できるスレッドで処理
            UIThreadCtrl.Invoke(new MethodInvoker(() =>
            {
                GeckoPreferences.User[string.Format("edulib.Authorization.{0}.{1}", host, name)] = value;
                // Writing the file after every change keeps the saved preferences in step with
                // memory, so a token set here is still there after a restart.
                GeckoPreferences.Save(PreferencesFilename);

                EduLibCommon.OutputLog("add token", new string[]{host, name});
            }));
        }

        /// <summary>
        /// トークンを取得する
        /// </summary>
        /// <param name="host">HOST名</param>
        /// <param name="name">名前</param>
        public static string GetAccessToken(string host, string name)
        {
            // The lambda captures token, and Invoke is synchronous, so the value is assigned
            // before the return below reads it.
            string token = null;

            // UIを操作できるスレッドで処理
            UIThreadCtrl.Invoke(new MethodInvoker(() =>
            {
                token = GeckoPreferences.User[string.Format("edulib.Authorization.{0}.{1}", host, name)] as string;
            }));

            return token;
        }

        /// <summary>
        /// トークンを削除
        /// </summary>
        /// <param name="host">HOST名</param>
        /// <param name="name">名前</param>
        public static void Remove(string host, string name)
        {
            // UIを操作できるスレッドで処理
            UIThreadCtrl.Invoke(new MethodInvoker(() =>
            {
                // A blank value marks the token as removed; the preference key itself stays in the
                // file.
                GeckoPreferences.User[string.Format("edulib.Authorization.{0}.{1}", host, name)] = string.Empty;
                GeckoPreferences.Save(PreferencesFilename);

                EduLibCommon.OutputLog("remove token", new string[]{host, name});
            }));
        }
    }
}
