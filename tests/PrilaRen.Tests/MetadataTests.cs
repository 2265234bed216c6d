/*
 * Checks the data shipped inside the assembly. The installer metadata must load with the expected
 * product name, a four-part version and a single default-checked install option. Every text key
 * the code asks for must have a non-empty English text. The sidebar image named in ui-config.json
 * must be among the assembly's compiled WPF resources.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Resources;
using PrilaRen;
using PrilaRen.Localization;
using Xunit;

namespace PrilaRen.Tests
{
    public class MetadataTests
    {
        [Fact]
        public void LoadReadsTheShippedMetadataAndKeepsDefaults()
        {
            var metadata = InstallerMetadataConfig.Load();

            Assert.Equal("PrilaRen", metadata.ProductName);
            Assert.Equal(4, metadata.Version.Split('.').Length);
            Assert.False(string.IsNullOrEmpty(metadata.LogName));
            var option = Assert.Single(metadata.Options);
            Assert.True(option.DefaultChecked);
            Assert.Equal("install", Assert.Single(option.Actions).phase);
            Assert.Equal(AudioSrvMode.StopStartBeginEnd, metadata.AudioSrvMode);
        }

        [Fact]
        public void EveryKeyTheCodeAsksForHasAText()
        {
            // This list is kept in step with LocalizationManager's table by hand, so a new key
            // needs adding in both places.
            string[] keys =
            {
                "Title", "Product", "Version", "Install", "Uninstall", "Cancel", "Close", "Restart", "Yes", "No", "OK",
                "Error", "CancelConfirmTitle", "CancelConfirmMessage", "UninstallTitle", "ProgressTitle", "ProgressText",
                "ProgressTitleUninstall", "ProgressTextUninstall", "SuccessTitle", "SuccessTitleReboot", "SuccessTitleUninstall",
                "SuccessTitleRebootUninstall", "SuccessLogText", "SuccessLogLinkText", "SuccessRestartText", "RestartError", "LogError"
            };

            Assert.All(keys, key => Assert.False(string.IsNullOrEmpty(LocalizationManager.Get(key)), key));
            // An unknown key gives null, not the key itself or an empty string.
            Assert.Null(LocalizationManager.Get("NoSuchKey"));
        }

        [Fact]
        public void SidebarImageIsAWpfResourceOfTheAssembly()
        {
            var config = UIConfig.Load();

            var assembly = typeof(UIConfig).Assembly;
            // WPF stores resource keys lower-cased in the .g.resources stream, so the configured
            // path is lowered before the lookup.
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("PrilaRen.g.resources")))
            {
                var keys = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key);
                Assert.Contains(config.sidebarImage.ToLowerInvariant(), keys);
            }
        }
    }
}
