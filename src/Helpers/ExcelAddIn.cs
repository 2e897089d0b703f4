/*
 * Removes the app's entries from the OPEN values under each Office version's Excel\Options key in
 * the Windows registry. RemoveExcelAddIn picks the hives to scan, every user hive under HKEY_USERS
 * for a machine-wide installation or only the current user's hive otherwise, and hands each to
 * SetExcelOpenSetting with a filter that drops values containing the app's name and an empty list
 * of new values. SetExcelOpenSetting walks every versioned Office key in a hive, sorts the OPEN
 * values into kept and replaceable ones, reuses replaceable names for any new values, and deletes
 * the replaceable names left over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZenleNix.Helpers
{
    internal static class ExcelAddIn
    {
        /// <summary>
        /// Removes every Excel OPEN entry that mentions Evlavel; registry errors are logged and
        /// never stop the uninstall.
        /// </summary>
        public static void RemoveExcelAddIn(InstallationInfo installation)
        {
            if (installation.IsForMachine)
            {
                try
                {
                    // machine wide, remove for every user from their registry
                    var userHiveKeyNames = Registry.Users.GetSubKeyNames();
                    // Each hive gets its own try, so one unreadable or unwritable hive does not
                    // stop the others.
                    foreach (var keyName in userHiveKeyNames)
                    {
                        try
                        {
                            // Entries are kept only when they are empty or do not contain
                            // "Evlavel"; passing no new values means every matching entry is
                            // deleted.
                            using (var userKey = Registry.Users.OpenSubKey(keyName))
                            {
                                SetExcelOpenSetting(userKey, v => v == null || !v.Contains("Evlavel"), Enumerable.Empty<string>());
                            }
                        } catch (Exception e) // either we couldn't write to a hive or there was some other issue
                        {
                            Program.HandleNonCriticalError(e);
                        }
                    }
                } catch (Exception e) // can't access Registry.Users -> maybe their Windows admin blocked it
                {
                    Program.HandleNonCriticalError(e);
                }
            } else
            {
                try
                {
                    // for the logged in user only in the current user hive
                    SetExcelOpenSetting(Registry.CurrentUser, v => v == null || !v.Contains("Evlavel"), Enumerable.Empty<string>());
                }
                catch (Exception e)
                {
                    Program.HandleNonCriticalError(e);
                }
            }
        }

        private static void SetExcelOpenSetting(RegistryKey root, Func<string, bool> keepOldValue, IEnumerable<string> newValues)
        {
            // A missing key anywhere along Software\Microsoft\Office yields null through the
            // chain, and the hive is skipped.
            var officeRoot = root?.OpenSubKey("Software")?.OpenSubKey("Microsoft")?.OpenSubKey("Office");
            if (officeRoot == null) return;
            foreach (var versionKeyName in officeRoot.GetSubKeyNames())
            {
                if (versionKeyName == null) continue;
                // The pattern is not anchored, so any name containing digits, a dot and digits,
                // such as "16.0", counts as a version key; other names are skipped.
                var isOfficeVersionKey = Regex.Match(versionKeyName, "[0-9]+\\.[0-9]+")?.Success ?? false;
                if (!isOfficeVersionKey) continue;
                var excelKey = officeRoot.OpenSubKey(versionKeyName).OpenSubKey("Excel");
                if (excelKey == null) continue;
                // Opened writable because values below it may be rewritten or deleted; the version
                // and Excel keys are only read.
                var options = excelKey.OpenSubKey("Options", writable: true);
                if (options == null) continue;
                var keysToKeep = new List<string>();
                var valuesToReplace = new List<string>();
                foreach (var key in options.GetValueNames())
                {
                    if (key == null) continue;
                    // Names such as "OPEN", "OPEN1" or "OPEN12" match; the pattern is unanchored,
                    // so any name containing "OPEN" also matches.
                    var hasOpenValue = Regex.Match(key, "OPEN[0-9]*")?.Success ?? false;
                    if (!hasOpenValue) continue;
                    // A missing or non-string value becomes null, which the filter passed by
                    // RemoveExcelAddIn keeps.
                    var value = options.GetValue(key, null) as string;
                    if (keepOldValue(value))
                    {
                        keysToKeep.Add(key);
                    }
                    else
                    {
                        valuesToReplace.Add(key);
                    }
                }
                // New values first overwrite names freed by the filter, in the order they were
                // found, and only then take fresh names.
                foreach (var newValue in newValues)
                {
                    if (valuesToReplace.Any())
                    {
                        var existingKeyToReplace = valuesToReplace.First();
                        options.SetValue(existingKeyToReplace, newValue);
                        valuesToReplace.Remove(existingKeyToReplace);
                    } else
                    {
                        // Picks the first of "OPEN", "OPEN1" … "OPEN99" not already kept; e.g.
                        // with OPEN and OPEN1 kept, the new name is OPEN2. If all 100 are kept,
                        // First throws.
                        var newKeyName = Enumerable.Range(0, 100)
                            .Select(i => i == 0 ? "OPEN" : "OPEN" + i)
                            .Where(k => !keysToKeep.Contains(k))
                            .First();
                        options.SetValue(newKeyName, newValue);
                        keysToKeep.Add(newKeyName);
                    }
                }
                // Replaceable names not reused above are deleted; with no new values, as
                // RemoveExcelAddIn passes, every filtered-out entry is removed.
                foreach (var key in valuesToReplace)
                {
                    options.DeleteValue(key);
                }
            }
        }
    }
}
