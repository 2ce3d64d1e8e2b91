/*
 * Holds the signed-in user's name, token and model database in static fields. It also persists
 * key/value settings and a server address list to a JSON file under the roaming AppData folder.
 * Every public call takes the lock and reads the whole file again. Each writer saves the whole
 * object back, so a call always sees the last saved state. A missing file gives empty settings and
 * no addresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace BelroVio
{
    /// <summary>
    /// 登录用户信息与用户设置（%AppData%\BelroVio\UserSettings.json）
    /// </summary>
    public static class UserInfoMethod
    {
        public static string userName = "";
        /// <summary>
        /// "" 未登录，"exit" 关闭了登录窗口；原样作为 Authorization 头发送
        /// </summary>
        public static string accessToken = "";
        public static string modelDb = "";

        private class SettingsData
        {
            /// <summary>
            /// Newtonsoft.Json serializes these public fields by name as the file's two top-level
            /// properties.
            /// </summary>
            public Dictionary<string, string> Settings = new Dictionary<string, string>();
            public List<string> Addresses = new List<string>();
        }

        private static readonly object s_lock = new object();
        private static readonly string s_strFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelroVio", "UserSettings.json");

        /// <summary>
        /// 保存一项用户设置（空串同样保存）
        /// </summary>
        public static void UpdateSettingString(string key, string value, bool unused)
        {
            // The bool argument is not read; each call adds or overwrites the key and saves at
            // once.
            lock (s_lock)
            {
                SettingsData data = Load();
                data.Settings[key] = value;
                Save(data);
            }
        }

        public static string GetSettingString(string key, string defaultValue = "")
        {
            lock (s_lock)
            {
                string value;
                return Load().Settings.TryGetValue(key, out value) ? value : defaultValue;
            }
        }

        /// <summary>
        /// 已保存的服务器地址，按添加顺序
        /// </summary>
        public static List<string> GetAddressList()
        {
            lock (s_lock)
            {
                // The list comes from a fresh load, so changes the caller makes to it are not
                // saved.
                return Load().Addresses;
            }
        }

        public static void AddAddress(string address)
        {
            lock (s_lock)
            {
                SettingsData data = Load();
                // Contains compares ordinally and case-sensitively, so addresses differing only in
                // case are both kept.
                if (!data.Addresses.Contains(address))
                {
                    data.Addresses.Add(address);
                    Save(data);
                }
            }
        }

        private static SettingsData Load()
        {
            if (!File.Exists(s_strFilePath))
            {
                return new SettingsData();
            }
            // JSON text "null" yields null and is replaced by empty data; malformed JSON throws.
            return JsonConvert.DeserializeObject<SettingsData>(File.ReadAllText(s_strFilePath)) ?? new SettingsData();
        }

        private static void Save(SettingsData data)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(s_strFilePath));
            File.WriteAllText(s_strFilePath, JsonConvert.SerializeObject(data, Formatting.Indented));
        }
    }
}
