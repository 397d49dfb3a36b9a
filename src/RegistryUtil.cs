/*
 * Decides whether software is installed by reading the DisplayName of each uninstall registry
 * entry. It checks both the machine and user hives, under both the native and the 32-bit path, and
 * matches with a case-insensitive substring test. InstalledNames gathers every name once into a
 * set for repeated checks through the two-argument IsInstalled. The one-argument IsInstalled walks
 * the same keys on every call and stops at the first hit. Keys that cannot be opened or read are
 * skipped silently, so false can also mean the entry was unreadable.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace IxdaLio
{
    /// <summary>
    /// 通过卸载表（Uninstall）判断软件是否已安装。
    /// 匹配用包含关系以兼容尾部附加版本号。
    /// </summary>
    public static class RegistryUtil
    {
        /// <summary>
        /// 一次性枚举出所有已安装的 DisplayName（没有则返回空集合）；
        /// 调用方可在一次请求周期内缓存结果，避免每款软件都遍历一遍卸载表。
        /// </summary>
        public static HashSet<string> InstalledNames()
        {
            // The case-insensitive set keeps one copy of names that differ only in case, e.g.
            // "Foo" and "FOO".
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] roots = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                               @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
            RegistryKey[] hives = { Registry.LocalMachine, Registry.CurrentUser };
            foreach (var hive in hives)
            {
                foreach (var root in roots)
                {
                    // The try covers a whole root. An exception on one subkey ends the scan of
                    // that root, but the other roots and hives are still read.
                    try
                    {
                        using (var parent = hive.OpenSubKey(root))
                        {
                            if (parent == null) continue;
                            foreach (var subName in parent.GetSubKeyNames())
                            {
                                using (var sub = parent.OpenSubKey(subName))
                                {
                                    if (sub == null) continue;
                                    var dn = sub.GetValue("DisplayName");
                                    if (dn == null) continue;
                                    string s = dn.ToString();
                                    // Empty DisplayName values are left out so they cannot be
                                    // matched.
                                    if (s.Length > 0) names.Add(s);
                                }
                            }
                        }
                    }
                    catch { /* 忽略无权限的项 */ }
                }
            }
            return names;
        }

        public static bool IsInstalled(string match, HashSet<string> names)
        {
            // A null set, for example one never loaded, is treated as nothing installed rather
            // than raising an error.
            if (string.IsNullOrEmpty(match) || names == null) return false;
            foreach (var n in names)
            {
                // Substring matching lets "Foo" match "Foo 2.1 (x64)". A short match string will
                // also hit any other name that contains it.
                if (n.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        public static bool IsInstalled(string match)
        {
            if (string.IsNullOrEmpty(match)) return false;
            string[] roots = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                               @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
            RegistryKey[] hives = { Registry.LocalMachine, Registry.CurrentUser };
            foreach (var hive in hives)
            {
                foreach (var root in roots)
                {
                    try
                    {
                        using (var parent = hive.OpenSubKey(root))
                        {
                            if (parent == null) continue;
                            foreach (var subName in parent.GetSubKeyNames())
                            {
                                using (var sub = parent.OpenSubKey(subName))
                                {
                                    if (sub == null) continue;
                                    var dn = sub.GetValue("DisplayName");
                                    if (dn == null) continue;
                                    // This is the same test as the set-based overload, but without
                                    // building a set. It returns on the first hit, so later roots
                                    // and hives are never opened.
                                    if (dn.ToString().IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0)
                                        return true;
                                }
                            }
                        }
                    }
                    catch { /* 忽略无权限的项 */ }
                }
            }
            return false;
        }
    }
}
