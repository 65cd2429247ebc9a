/*
 * Keeps program settings in memory as a case-insensitive key/value map that is read once from an
 * INI-style text file and written back whole on Save. Load and LoadFrom build the store and parse
 * the file at once. Get, GetInt and GetBool read only the in-memory map and return the caller's
 * fallback when a key is missing or unusable. The Set overloads change memory only, so nothing
 * reaches disk until Save runs. Read and write errors are caught inside the class, and their
 * messages are kept in LastError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Collect
{
    // 软件设置持久化：INI 文本格式（key=value，# 或 ; 开头为注释），保存到 %APPDATA%\collect-fensaren。
    internal sealed class SettingsStore
    {
        private const string FolderName = "collect-fensaren";
        private const string FileName = "settings.ini";

        /// <summary>
        /// Keys compare ignoring case, so "Rate" and "rate" in the file land on the same entry and
        /// the later line wins.
        /// </summary>
        private readonly Dictionary<string, string> _values =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private SettingsStore(string path) { FilePath = path; }

        public string FilePath { get; private set; }
        public string LastError { get; private set; }

        public static SettingsStore Load()
        {
            return LoadFrom(DefaultPath());
        }

        public static SettingsStore LoadFrom(string path)
        {
            SettingsStore store = new SettingsStore(path);
            // Parsing happens inside the factory, so a returned store is either filled or empty
            // with LastError set.
            store.ReadFile();
            return store;
        }

        private void ReadFile()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        // Each line is trimmed first, so an indented '#' or ';' still marks a
                        // comment.
                        if (line.Length == 0 || line[0] == '#' || line[0] == ';')
                        {
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        // eq <= 0 skips lines with no '=' as well as lines that start with '=',
                        // which would have an empty key; the split uses the first '=', so "a=b=c"
                        // gives key "a" and value "b=c".
                        if (eq <= 0)
                        {
                            continue;
                        }
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        if (key.Length > 0)
                        {
                            _values[key] = value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries parsed before the failure are dropped, so callers get their fallbacks
                // rather than a half-loaded mix.
                _values.Clear();
                LastError = ex.Message;
            }
        }

        private static string DefaultPath()
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (!string.IsNullOrEmpty(appData))
                {
                    return Path.Combine(Path.Combine(appData, FolderName), FileName);
                }
            }
            catch
            {
            }
            // Reached when the application-data path is empty or looking it up throws; the file
            // then sits next to the executable.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
        }

        public string Get(string key, string fallback)
        {
            string value;
            // An empty stored value counts as missing, so a line "key=" or Set(key, "") makes
            // every getter return its fallback.
            return _values.TryGetValue(key, out value) && value.Length > 0 ? value : fallback;
        }

        public int GetInt(string key, int fallback)
        {
            int v;
            string raw = Get(key, null);
            // Parsing uses the invariant culture, so "-5" parses but "1.5" or "abc" return the
            // fallback.
            return raw != null && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                ? v : fallback;
        }

        public bool GetBool(string key, bool fallback)
        {
            string raw = Get(key, null);
            if (raw == null)
            {
                return fallback;
            }
            // Only 1, 0, true and false are recognised, with case ignored for the words; anything
            // else, such as "yes", returns the fallback.
            if (raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (raw == "0" || string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return fallback;
        }

        public void Set(string key, string value)
        {
            if (key == null || key.Length == 0)
            {
                return;
            }
            // Line breaks become spaces and the result is trimmed because each entry must fit on
            // one key=value line, and ReadFile trims values too, so the stored text reads back
            // unchanged.
            _values[key] = value == null ? "" : value.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        public void Set(string key, int value)
        {
            // Invariant formatting matches the invariant parse in GetInt.
            Set(key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void Set(string key, bool value)
        {
            // Written as 1/0, which GetBool reads back.
            Set(key, value ? "1" : "0");
        }

        public void Save()
        {
            try
            {
                // 按键名排序输出，文件内容稳定，便于比对/手工查看
                List<string> keys = new List<string>(_values.Keys);
                keys.Sort(StringComparer.OrdinalIgnoreCase);
                StringBuilder sb = new StringBuilder();
                // The header starts with '#', so ReadFile skips it on the next load.
                sb.AppendLine("# 振动数据采集工具(collect-fensaren)的设置，退出时自动保存，可手工修改");
                for (int i = 0; i < keys.Count; i++)
                {
                    sb.Append(keys[i]).Append('=').Append(_values[keys[i]]).Append("\r\n");
                }
                string dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    // The default path is inside a subfolder that may not exist yet on a first
                    // run.
                    Directory.CreateDirectory(dir);
                }
                // Written as UTF-8 without a byte-order mark, which the UTF-8 read in ReadFile
                // accepts.
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
                // A successful save also clears any error left over from loading.
                LastError = null;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
        }
    }
}
