/*
 * Scans the machine-wide Uninstall entries for one whose DisplayName equals the metadata's product
 * name, ignoring case, and keeps that entry's DisplayVersion. It then compares that version with
 * the offered version from the metadata. The resulting flags decide whether the wizard offers
 * removal or an upgrade. The results stay in static properties until Detect runs again.
 */
using Microsoft.Win32;
using System;

namespace PrilaRen
{
    /// <summary>
    /// What the machine already has of this product, read once at startup from the Uninstall
    /// entries in the registry.
    /// </summary>
    public static class Product
    {
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public static string InstalledVersion { get; private set; }
        public static bool IsInstalled { get; private set; }
        public static bool SameMajMinRevVersion { get; private set; }
        public static bool UpgradeAvailable { get; private set; }

        public static void Detect(InstallerMetadataConfig metadata)
        {
            InstalledVersion = null;
            IsInstalled = false;

            // OpenSubKey gives null when the key is missing, and the loop then runs over an empty
            // array.
            using (var uninstallKey = Registry.LocalMachine.OpenSubKey(UninstallKeyPath))
            {
                foreach (var name in uninstallKey?.GetSubKeyNames() ?? new string[0])
                {
                    using (var entry = uninstallKey.OpenSubKey(name))
                    {
                        // With null metadata or no ProductName, the comparison is against null.
                        // Only an entry with a string DisplayName reaches it, so nothing matches.
                        if (entry?.GetValue("DisplayName") is string displayName && string.Equals(displayName, metadata?.ProductName, StringComparison.OrdinalIgnoreCase))
                        {
                            IsInstalled = true;
                            InstalledVersion = entry.GetValue("DisplayVersion") as string;
                            // Only the first matching entry counts.
                            break;
                        }
                    }
                }
            }

            // Only the first three parts count as the same version; the fourth is the build.
            bool bothParsed = Version.TryParse(InstalledVersion ?? "", out var installed) & Version.TryParse(metadata?.Version ?? "", out var offered);
            SameMajMinRevVersion = bothParsed && installed.Major == offered.Major && installed.Minor == offered.Minor && installed.Build == offered.Build;
            UpgradeAvailable = IsInstalled && bothParsed && !SameMajMinRevVersion && offered > installed;
        }
    }
}
