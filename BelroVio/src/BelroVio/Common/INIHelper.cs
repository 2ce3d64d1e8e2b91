/*
 * Reads and writes one INI-style state file whose path is set by CreateFile. Every public call
 * takes the shared lock and re-parses the whole file through Load into an ordered list of
 * sections. Sections and keys are then matched case-insensitively after trimming. WriteIniKey
 * rebuilds the entire file from that list, so lines Load skips (no '=', a leading '=', or before
 * the first header) are gone after the first write. Repeated section headers are merged into one
 * on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace INIMethod
{
    /// <summary>
    /// 导出状态文件 Stamp.ini 的读写（UTF-8，[section] 与 key=value 行，节名和键名不区分大小写，保持文件顺序）
    /// </summary>
    public static class INIHelper
    {
        /// <summary>
        /// Keys is a list, so file order is kept and a repeated key stays as a second entry;
        /// lookups and updates use the first match.
        /// </summary>
        private class Section
        {
            public string Name;
            public List<KeyValuePair<string, string>> Keys = new List<KeyValuePair<string, string>>();
        }

        private static readonly object s_lock = new object();
        /// <summary>
        /// Null until CreateFile runs; while null, reads return defaults or empty arrays and writes
        /// do nothing.
        /// </summary>
        private static string s_strFilePath;

        /// <summary>
        /// 指定状态文件为 strDir\Stamp.ini，不创建目录和文件
        /// </summary>
        public static void CreateFile(string strDir)
        {
            lock (s_lock)
            {
                s_strFilePath = Path.Combine(strDir, "Stamp.ini");
            }
        }

        public static string GetIniKeyValue(string section, string key, string defaultValue = "")
        {
            lock (s_lock)
            {
                // Load returns an empty list when the file is missing, so Find yields null and the
                // default is returned.
                Section sec = Find(Load(), section);
                if (sec != null)
                {
                    int index = IndexOfKey(sec, key);
                    if (index >= 0)
                    {
                        return sec.Keys[index].Value;
                    }
                }
                return defaultValue;
            }
        }

        /// <summary>
        /// 写入键值，节、键和文件不存在时创建；目录不存在时不写（与系统 profile 函数一样写入失败）
        /// </summary>
        public static void WriteIniKey(string section, string key, string value)
        {
            lock (s_lock)
            {
                // An empty strDir leaves "Stamp.ini" with no directory part, which
                // Directory.Exists rejects, so nothing is written.
                if (s_strFilePath == null || !Directory.Exists(Path.GetDirectoryName(s_strFilePath)))
                {
                    return;
                }
                List<Section> sections = Load();
                Section sec = Find(sections, section);
                if (sec == null)
                {
                    sec = new Section { Name = section };
                    sections.Add(sec);
                }
                int index = IndexOfKey(sec, key);
                if (index >= 0)
                {
                    // Only the value changes; the stored key keeps its spelling, e.g. an existing
                    // "Count" updated through "count" stays "Count".
                    sec.Keys[index] = new KeyValuePair<string, string>(sec.Keys[index].Key, value);
                }
                else
                {
                    sec.Keys.Add(new KeyValuePair<string, string>(key, value));
                }

                // Headers and pairs are written with CRLF and without the spaces that Load
                // trimmed, so "a = b" in the file comes back as "a=b".
                StringBuilder sb = new StringBuilder();
                foreach (Section s in sections)
                {
                    sb.Append('[').Append(s.Name).Append("]\r\n");
                    foreach (var kv in s.Keys)
                    {
                        sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                    }
                }
                // Written without a BOM; Load's UTF-8 reader also accepts a file that has one.
                File.WriteAllText(s_strFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// 所有节名，按文件顺序
        /// </summary>
        public static string[] GetAllSectionNames()
        {
            lock (s_lock)
            {
                // Load has already merged repeated headers, so each name appears once.
                return Load().ConvertAll(s => s.Name).ToArray();
            }
        }

        /// <summary>
        /// 节内所有 "key=value" 行，按文件顺序
        /// </summary>
        public static string[] GetINISection(string section)
        {
            lock (s_lock)
            {
                Section sec = Find(Load(), section);
                if (sec == null)
                {
                    return new string[0];
                }
                return sec.Keys.ConvertAll(kv => kv.Key + "=" + kv.Value).ToArray();
            }
        }

        private static List<Section> Load()
        {
            List<Section> sections = new List<Section>();
            if (s_strFilePath == null || !File.Exists(s_strFilePath))
            {
                return sections;
            }
            Section cur = null;
            foreach (string raw in File.ReadAllLines(s_strFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                // A line is a header only if its trimmed text starts with '[' and ends with ']';
                // "[A] ;x" is not a header and, lacking '=', is ignored.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    cur = Find(sections, name);
                    if (cur == null)
                    {
                        cur = new Section { Name = name };
                        sections.Add(cur);
                    }
                }
                else if (cur != null)
                {
                    // 与系统 profile 函数相同：键名取第一个 '=' 之前
                    int pos = line.IndexOf('=');
                    // pos > 0 drops lines without '=' and lines with an empty key; later '=' stay
                    // in the value, so "a=b=c" gives key "a" and value "b=c".
                    if (pos > 0)
                    {
                        cur.Keys.Add(new KeyValuePair<string, string>(line.Substring(0, pos).Trim(), line.Substring(pos + 1).Trim()));
                    }
                }
            }
            return sections;
        }

        private static Section Find(List<Section> sections, string name)
        {
            // Trim on a null name throws NullReferenceException.
            name = name.Trim();
            return sections.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static int IndexOfKey(Section sec, string key)
        {
            key = key.Trim();
            return sec.Keys.FindIndex(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase));
        }
    }
}
