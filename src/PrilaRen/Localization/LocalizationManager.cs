/*
 * Holds the wizard's English texts in one fixed table and returns them by key. A caller gets the
 * text for a key, or null for a key the table lacks, so each caller must handle null itself. The
 * table is built once, when the class is first used, and nothing here changes it afterwards.
 */
using System.Collections.Generic;

namespace PrilaRen.Localization
{
    /// <summary>
    /// English texts of the wizard, by key.
    /// </summary>
    public static class LocalizationManager
    {
        /// <summary>
        /// Keys are matched with the dictionary's default comparer, so case counts and "title"
        /// finds nothing. A duplicate key in this initializer would throw when the type
        /// initializes.
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "Title", "Setup" },
            { "Product", "Product:" },
            { "Version", "Version:" },
            { "Install", "Install" },
            { "Uninstall", "Uninstall" },
            { "Cancel", "Cancel" },
            { "Close", "Close" },
            { "Restart", "Restart" },
            { "Yes", "Yes" },
            { "No", "No" },
            { "OK", "OK" },
            { "Error", "Error" },
            { "CancelConfirmTitle", "Cancel setup" },
            { "CancelConfirmMessage", "Are you sure you want to cancel setup?" },
            { "UninstallTitle", "This version is already installed. Click Uninstall to remove it." },
            { "ProgressTitle", "Installing" },
            { "ProgressText", "Please wait while the product is installed." },
            { "ProgressTitleUninstall", "Uninstalling" },
            { "ProgressTextUninstall", "Please wait while the product is removed." },
            { "SuccessTitle", "Setup completed." },
            { "SuccessTitleReboot", "Setup completed. A restart is required." },
            { "SuccessTitleUninstall", "Uninstall completed." },
            { "SuccessTitleRebootUninstall", "Uninstall completed. A restart is required." },
            { "SuccessLogText", "The setup log is here: " },
            { "SuccessLogLinkText", "open log" },
            { "SuccessRestartText", "Restart Windows to finish." },
            { "RestartError", "Windows could not be restarted: " },
            { "LogError", "The log could not be opened." }
        };

        /// <summary>
        /// Returns the text of the key, or null when there is none.
        /// </summary>
        public static string Get(string key)
        {
            // A null key makes TryGetValue throw instead of returning null.
            return Texts.TryGetValue(key, out var text) ? text : null;
        }
    }
}
