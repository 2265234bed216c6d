using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Newtonsoft.Json;

namespace PrilaRen
{
    public partial class App : Application
    {
        // Exit codes, as Windows Installer gives them
        public const int INSTALLER_SUCCESS = 0;
        public const int INSTALLER_SUCCESS_REBOOT = 3010;
        public const int INSTALLER_USER_CANCEL = 1602;
        public const int INSTALLER_FAILURE_EXTRACT = 1603;

        private const string PayloadResourcePrefix = "PrilaRen.Payload.";

        public static InstallerMetadataConfig InstallerMetadataFromEmbedded { get; set; }
        public static PayloadActions PayloadActionsFromEmbedded { get; set; }
        public static Logger Logger { get; set; }
        public static TimeSpan StartTime { get; set; }

        /// <summary>
        /// One folder for each run under the temp folder; the logs and the extracted payload go
        /// there.
        /// </summary>
        public static string InstallerTempDir { get; private set; }
        public static string InstallerPayloadDir => Path.Combine(InstallerTempDir, "Payload");
        // The dorvetro.log ending names this log's tab "Main Log" in the HTML log.
        public static string LogPathApp => Path.Combine(InstallerTempDir, InstallerMetadataFromEmbedded?.LogName + ".dorvetro.log");
        public static string LogPathHtml => Path.ChangeExtension(LogPathApp, ".html");

        private static readonly object logLock = new object();

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            InstallerMetadataFromEmbedded = InstallerMetadataConfig.Load();
            StartTime = DateTime.Now.TimeOfDay;
            InstallerTempDir = Path.Combine(Path.GetTempPath(), $"{InstallerMetadataFromEmbedded?.LogName}_{DateTime.Now:yyyyMMdd_HHmmss}");
            Directory.CreateDirectory(InstallerTempDir);
            Logger = new Logger(LogPathApp);

            Product.Detect(InstallerMetadataFromEmbedded);
            Logger.WriteLine($"Installed version: {Product.InstalledVersion ?? "(none)"}, offered version: {InstallerMetadataFromEmbedded?.Version}");

            new MainWindow().Show();
        }

        /// <summary>
        /// Writes a line to the run's log and never throws; the payload runner's output comes in
        /// here from more than one thread.
        /// </summary>
        public static void SafeLog(string message)
        {
            try
            {
                lock (logLock)
                {
                    Logger?.WriteLine(message);
                }
            }
            catch
            {
                // the log is best effort
            }
        }

        /// <summary>
        /// Writes each embedded Payload resource into targetDir\Payload and returns actions.json
        /// parsed, or null when there is none.
        /// </summary>
        public static PayloadActions ExtractEmbeddedPayload(string targetDir, bool overwrite)
        {
            var assembly = Assembly.GetExecutingAssembly();
            string payloadDir = Path.Combine(targetDir, "Payload");
            Directory.CreateDirectory(payloadDir);
            PayloadActions actions = null;

            foreach (var resourceName in assembly.GetManifestResourceNames().Where(n => n.StartsWith(PayloadResourcePrefix, StringComparison.Ordinal)))
            {
                string fileName = resourceName.Substring(PayloadResourcePrefix.Length);
                string filePath = Path.Combine(payloadDir, fileName);
                if (overwrite || !File.Exists(filePath))
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    using (var file = File.Create(filePath))
                    {
                        stream.CopyTo(file);
                    }
                    Logger?.WriteLine($"Extracted {fileName} to {payloadDir}");
                }

                if (string.Equals(fileName, "actions.json", StringComparison.OrdinalIgnoreCase))
                    actions = JsonConvert.DeserializeObject<PayloadActions>(File.ReadAllText(filePath));
            }

            return actions;
        }

        /// <summary>
        /// Logs the exit code and writes the run's logs into one HTML page at LogPathHtml.
        /// </summary>
        public static void WriteLogLinks(int exitCode)
        {
            SafeLog($"Installer finished with exit code {exitCode}");
            try
            {
                var logFiles = Directory.GetFiles(InstallerTempDir, "*.log");
                var exporter = new Utils.LogHtmlExporter(logFiles, Path.Combine(InstallerPayloadDir, "log-colors.json"));
                exporter.Export(InstallerMetadataFromEmbedded?.LogName, LogPathHtml);
            }
            catch (Exception ex)
            {
                SafeLog("Writing the HTML log failed: " + ex.Message);
            }
        }
    }
}
