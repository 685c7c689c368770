/*
 * Builds a map from installed program display names to versions by reading the Uninstall key under
 * several registry roots in turn. Every subkey under that key is read. Entries lacking either a
 * name or a version are skipped.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Management;

namespace privizo.WinApp.Util
{
    public static class SoftWare
    {
        public static Dictionary<string, string> GetSoftWares()
        {
            List<RegistryKey> rootKeys = new List<RegistryKey>();
            RegistryKey regLocal;
            // On a 64-bit system the local-machine hive is opened in its 64-bit view, so this root
            // is read without redirection to the 32-bit view.
            if (System.Environment.Is64BitOperatingSystem)
            {
                regLocal = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            }
            else
            {
                regLocal = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            }
            // The order of this list decides which root wins when the same name appears in more
            // than one.
            rootKeys.Add(Microsoft.Win32.Registry.ClassesRoot);
            rootKeys.Add(Microsoft.Win32.Registry.CurrentConfig);
            rootKeys.Add(Microsoft.Win32.Registry.CurrentUser);
            rootKeys.Add(regLocal);
            rootKeys.Add(Microsoft.Win32.Registry.PerformanceData);
            rootKeys.Add(Microsoft.Win32.Registry.Users);

            Dictionary<string, string> software = new Dictionary<string, string>();
            string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
            foreach (RegistryKey rootKey in rootKeys)
            {
                using (RegistryKey registry = rootKey.OpenSubKey(uninstallKey))
                {
                    // Roots that have no Uninstall key are skipped.
                    if (registry == null ||
                        registry.GetSubKeyNames() == null)
                        continue;

                    foreach (var subKeyName in registry.GetSubKeyNames())
                    {
                        using (RegistryKey programKey = registry.OpenSubKey(subKeyName))
                        {
                            if (programKey == null)
                                continue;

                            // Missing values fall back to an empty string instead of null, so the
                            // checks below treat them as absent.
                            string name = programKey.GetValue("DisplayName", "").ToString();
                            string DisplayVersion = programKey.GetValue("DisplayVersion", "").ToString();

                            // A duplicate name keeps the first version seen. If CurrentUser lists
                            // a name at version 2 and the local machine lists it at 3, the result
                            // holds 2.
                            if (!string.IsNullOrEmpty(DisplayVersion) && 
                                !string.IsNullOrEmpty(name) && 
                                !software.ContainsKey(name))
                            {
                                software.Add(name, DisplayVersion);
                            }
                        }
                    }
                }
            }
            return software;
        }

    }


}
