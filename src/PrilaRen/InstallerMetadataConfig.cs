/*
 * Holds installer settings read from a JSON file embedded in the assembly. Load finds the resource
 * by name suffix, reads it as UTF-8 and lets Newtonsoft.Json fill the properties, which match JSON
 * keys by name. Keys absent from the JSON leave each property at its default: null for strings and
 * arrays, false for bools. Deserialization errors are rethrown with the resource name and the full
 * resource list attached, and ToString writes the current values back out as indented JSON.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace PrilaRen
{
    /// <summary>
    /// Plain data with public setters so Newtonsoft.Json can populate it; nothing here checks for
    /// required fields, so any reference property can be null after Load.
    /// </summary>
    public class InstallerMetadataConfig
    {
        public string InstallerType { get; set; }
        public string InstallerTitle { get; set; }
        public string ProgressTextInstall { get; set; }
        public string ProgressTextUninstall { get; set; }
        public string Version { get; set; }

        // New metadata fields
        public string JobNumberPackage { get; set; }
        public string JobNumberInstaller { get; set; }
        public string DevopsCommit { get; set; }
        public string ProductName { get; set; }
        /// <summary>
        /// ProductIds and the other array properties are null, not empty, when their key is absent.
        /// </summary>
        public string[] ProductIds { get; set; }
        public string DeviceFriendlyName { get; set; }

        public string Headtracking { get; set; }
        public string APO714 { get; set; }

        // New per-device metadata for multi-device installers.
        // Typed as InstallerDeviceJson[] to avoid deserialization into the app's UI InstallerDevice class.
        public InstallerDeviceJson[] Devices { get; set; }

        // New metadata fields previously defined as consts in BSInstaller
        public string[] HardwareIds { get; set; }
        public string PackageZip { get; set; }
        public string PackageCommitHash { get; set; }
        public string PackageBranch { get; set; }
        public string VIDPID { get; set; }
        public string ServiceName { get; set; }
        public string ServiceExeName { get; set; }

        /// <summary>
        /// TBTAudio and the other bool fields read false when the JSON omits them.
        /// </summary>
        public bool TBTAudio { get; set; }

        // Client/test app metadata
        public string ClientAppZip { get; set; }
        public string ClientAppInstallType { get; set; }
        public string ClientApplicationId { get; set; }
        public string ClientPackageName { get; set; }
        public string ClientPublisherId { get; set; }
        public string ClientDisplayName { get; set; }
        public bool IncludeClientApp { get; set; }
        public bool IncludeClientShortcut { get; set; }
        public bool IncludeTestApp { get; set; }

        // Upgrade / driver install metadata
        public string UpgradeCode { get; set; }
        public string UpgradeCodeBundle { get; set; }
        public bool UseSetupApi { get; set; }
        public string ExtensionId { get; set; }

        // New metadata for the custom progress window
        public string LogName { get; set; }
        /// <summary>
        /// Each entry is an InstallerOption, whose DefaultChecked starts true unless the JSON sets
        /// it.
        /// </summary>
        public InstallerOption[] Options { get; set; }

        /// <summary>
        /// The initializer runs in the constructor before Newtonsoft assigns anything, so
        /// StopStartBeginEnd remains only when the JSON has no AudioSrvMode key.
        /// </summary>
        public AudioSrvMode AudioSrvMode { get; set; } = AudioSrvMode.StopStartBeginEnd;

        // Minimal lightweight device model for deserialization only.
        public class InstallerDeviceJson
        {
            /// <summary>
            /// Used for the Devices entries; these four keys map to strings, and other keys on a
            /// device object are ignored by Newtonsoft's default settings.
            /// </summary>
            public string Type { get; set; }
            public string Inf { get; set; }
            public string HardwareId { get; set; }
            public string ExtensionId { get; set; }
        }

        /// <summary>
        /// Builds a new instance on each call by rereading the resource. It throws
        /// FileNotFoundException when no resource name matches or the stream is null, and rethrows
        /// deserialization failures with diagnostics.
        /// </summary>
        public static InstallerMetadataConfig Load()
        {
            var assembly = Assembly.GetExecutingAssembly();

            var resourceNames = assembly.GetManifestResourceNames();

            // Prefer a resource that explicitly contains the Payload namespace or directory
            var resourceName = resourceNames.FirstOrDefault(n => n.EndsWith("Payload.installer-metadata.json", StringComparison.OrdinalIgnoreCase));
            // The fallback takes any name ending in installer-metadata.json; with several matches,
            // the first in GetManifestResourceNames order wins.
            if (resourceName == null)
            {
                // fallback to any file named installer-metadata.json
                resourceName = resourceNames.FirstOrDefault(n => n.EndsWith("installer-metadata.json", StringComparison.OrdinalIgnoreCase));
            }

            if (resourceName == null)
            {
                // The message lists every embedded resource name so the names present can be
                // compared with the expected suffix.
                throw new FileNotFoundException("installer-metadata.json not found as an embedded resource. Available resources: " + string.Join(", ", resourceNames));
            }

            string json;
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Resource stream for '" + resourceName + "' is null. Available resources: " + string.Join(", ", resourceNames));
                }
                // StreamReader also honors a byte order mark, so a file saved with a UTF-16 BOM
                // still reads as text.
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    json = reader.ReadToEnd();
                    // Only deserialization is inside this try; the two FileNotFoundExceptions
                    // above reach the caller unchanged.
                    try
                    {
                        // Deserialize using JsonConvert (Newtonsoft.Json)
                        var root = JsonConvert.DeserializeObject<InstallerMetadataConfig>(json);
                        // This is null when the resource text is empty or is the JSON literal
                        // null.
                        return root;
                    }
                    catch (FileNotFoundException ex)
                    {
                        // This catch comes before the general one so a FileNotFoundException keeps
                        // its type; the rethrow adds the file name, inner exception details,
                        // resource name and resource list, and keeps the original as
                        // InnerException.
                        var sb = new StringBuilder();
                        sb.AppendLine("Deserialization raised FileNotFoundException:");
                        sb.AppendLine("Message: " + ex.Message);
                        if (!string.IsNullOrEmpty(ex.FileName)) sb.AppendLine("FileName: " + ex.FileName);
                        if (ex.InnerException != null)
                        {
                            sb.AppendLine("Inner Exception Type: " + ex.InnerException.GetType().FullName);
                            sb.AppendLine("Inner Message: " + ex.InnerException.Message);
                            sb.AppendLine("Inner StackTrace:");
                            sb.AppendLine(ex.InnerException.StackTrace ?? "<no stacktrace>");
                        }
                        sb.AppendLine("ResourceName: " + resourceName);
                        sb.AppendLine("AvailableResources: " + string.Join(", ", resourceNames));
                        throw new FileNotFoundException(sb.ToString(), ex);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, such as malformed JSON or a value that does not fit a
                        // property's type, becomes an InvalidOperationException with the same
                        // diagnostics.
                        var sb = new StringBuilder();
                        sb.AppendLine("Failed to deserialize installer-metadata.json:");
                        sb.AppendLine("Exception Type: " + ex.GetType().FullName);
                        sb.AppendLine("Message: " + ex.Message);
                        if (ex.InnerException != null)
                        {
                            sb.AppendLine("Inner Exception Type: " + ex.InnerException.GetType().FullName);
                            sb.AppendLine("Inner Message: " + ex.InnerException.Message);
                            sb.AppendLine("Inner StackTrace:");
                            sb.AppendLine(ex.InnerException.StackTrace ?? "<no stacktrace>");
                        }
                        sb.AppendLine("ResourceName: " + resourceName);
                        sb.AppendLine("AvailableResources: " + string.Join(", ", resourceNames));
                        throw new InvalidOperationException(sb.ToString(), ex);
                    }
                }
            }
        }

        public override string ToString()
        {
            // Serializes every public property, nulls included, so the output also shows the keys
            // that Load left unset.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
