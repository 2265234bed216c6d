/*
 * Reads the wizard's UI settings from an embedded JSON resource. The resource is found by the end
 * of its name among the assembly's manifest resources and parsed with Json.NET into a UIConfig.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PrilaRen
{
    public class UIConfig
    {
        /// <summary>
        /// Path of the sidebar bitmap inside the assembly's WPF resources, read by
        /// WizardPageBase.SetSideImage as a pack URI.
        /// </summary>
        public string sidebarImage { get; set; }

        public static UIConfig Load()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            // The first name ending in ui-config.json wins, ignoring case, so the namespace prefix
            // in front of it doesn't matter.
            var resourceName = resourceNames.FirstOrDefault(n => n.EndsWith("ui-config.json", StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                // Lists every resource name in the message to show what the assembly does carry.
                throw new FileNotFoundException("ui-config.json not found as an embedded resource. Available resources: " + string.Join(", ", resourceNames));
            }

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                // Keys absent from the JSON leave their properties null.
                return JsonConvert.DeserializeObject<UIConfig>(reader.ReadToEnd());
            }
        }
    }
}
