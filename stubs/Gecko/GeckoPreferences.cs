// スタンドイン: Gecko の設定（prefs）。user_pref("name", value); の行からなる設定ファイルを読み書きする。
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Gecko
{
    public static class GeckoPreferences
    {
        /// <summary>ユーザー設定</summary>
        public static PreferenceSet User { get; } = new PreferenceSet();

        /// <summary>設定ファイルの内容をユーザー設定にする（ファイルが無ければ空）</summary>
        public static void Load(string filename)
        {
            User.Clear();
            if (!File.Exists(filename)) { return; }
            // Only whole-line user_pref entries match here; Gecko's prefs parser also reads pref()
            // entries, comments and entries that span several lines.
            var line = new Regex("^\\s*user_pref\\(\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*,\\s*(.*?)\\s*\\)\\s*;\\s*$");
            foreach (string text in File.ReadAllLines(filename, Encoding.UTF8))
            {
                Match m = line.Match(text);
                if (!m.Success) { continue; }
                string raw = m.Groups[2].Value;
                object value;
                if (raw.StartsWith("\"") && raw.EndsWith("\"") && raw.Length >= 2) { value = Regex.Unescape(raw.Substring(1, raw.Length - 2)); }
                else if (raw == "true" || raw == "false") { value = raw == "true"; }
                else if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) { value = i; }
                else { continue; }
                User[Regex.Unescape(m.Groups[1].Value)] = value;
            }
        }

        /// <summary>設定ファイルへ書き出す</summary>
        public static void Save(string filename)
        {
            var sb = new StringBuilder();
            foreach (var pair in User.Snapshot())
            {
                string value;
                if (pair.Value is string s) { value = "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
                else if (pair.Value is bool b) { value = b ? "true" : "false"; }
                else { value = string.Format(CultureInfo.InvariantCulture, "{0}", pair.Value); }
                sb.AppendFormat("user_pref(\"{0}\", {1});\n", pair.Key.Replace("\"", "\\\""), value);
            }
            File.WriteAllText(filename, sb.ToString(), new UTF8Encoding(false));
        }
    }

    /// <summary>名前と値の組</summary>
    public class PreferenceSet
    {
        private readonly SortedDictionary<string, object> values = new SortedDictionary<string, object>();

        public object this[string name]
        {
            get { lock (values) { return values.TryGetValue(name, out var v) ? v : null; } }
            set { lock (values) { values[name] = value; } }
        }

        internal void Clear()
        {
            lock (values) { values.Clear(); }
        }

        internal List<KeyValuePair<string, object>> Snapshot()
        {
            lock (values) { return new List<KeyValuePair<string, object>>(values); }
        }
    }
}
