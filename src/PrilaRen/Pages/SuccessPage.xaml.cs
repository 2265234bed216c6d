/*
 * Final wizard page, showing the outcome for the exit code it is given. The title depends on
 * install versus uninstall, by the same rule as the progress page, and on whether the code is the
 * reboot-required success code, in which case a Restart button is added. Close ends the
 * application with the stored exit code, and a link opens the HTML log.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PrilaRen.Localization;

namespace PrilaRen.Pages
{
    public partial class SuccessPage : UserControl
    {
        public WizardPageBase WizardShell { get; }

        /// <summary>
        /// Kept so that Close can return it as the process exit code.
        /// </summary>
        private int exitCode = 0;
        public SuccessPage(int exitCode, string productVersionInstalled, bool upgradeAvailable)
        {
            this.exitCode = exitCode;

            InitializeComponent();

            var uiConfig = UIConfig.Load();
            WizardShell = new WizardPageBase();
            WizardShell.SetSideImage(uiConfig);
            WizardShell.NextButtonVisibility = Visibility.Collapsed;
            WizardShell.CancelButtonVisibility = Visibility.Collapsed;
            WizardShell.CloseButtonVisibility = Visibility.Visible;
            WizardShell.SetText("CloseButton", LocalizationManager.Get("Close") ?? "");

            // Chooses among four titles: install or upgrade versus uninstall, each with a reboot
            // variant used when exitCode equals INSTALLER_SUCCESS_REBOOT.
            if (productVersionInstalled == null || upgradeAvailable)
                SuccessTitle.Text = LocalizationManager.Get(exitCode == App.INSTALLER_SUCCESS_REBOOT ? "SuccessTitleReboot" : "SuccessTitle") ?? "";
            else
                SuccessTitle.Text = LocalizationManager.Get(exitCode == App.INSTALLER_SUCCESS_REBOOT ? "SuccessTitleRebootUninstall" : "SuccessTitleUninstall") ?? "";
            SuccessLogText.Text = LocalizationManager.Get("SuccessLogText") ?? "";
            // Clears the link's inline text before adding the localized text.
            SuccessLogLinkText.Inlines.Clear();
            SuccessLogLinkText.Inlines.Add(LocalizationManager.Get("SuccessLogLinkText"));
            // Only the reboot code reveals Next, relabels it Restart and hooks it to the restart
            // handler; for any other code the restart note is blanked.
            if (exitCode == App.INSTALLER_SUCCESS_REBOOT)
            {
                WizardShell.NextButtonVisibility = Visibility.Visible;
                WizardShell.SetText("NextButton", LocalizationManager.Get("Restart") ?? "");
                SuccessRestartText.Text = LocalizationManager.Get("SuccessRestartText") ?? "";
                WizardShell.NextButton.Click += RestartButton_Click;
            }
            else
            {
                SuccessRestartText.Text = string.Empty;
            }
            WizardShell.PageContent = this.Content as UIElement;
            WizardShell.CloseButton.Click += CloseButton_Click;
        }

        private void RestartButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs the Windows shutdown command with /r (restart) and /t 0 (no delay); if it
                // cannot be started, the exception message is shown to the user.
                Process.Start("shutdown", "/r /t 0");
            }
            catch (System.Exception ex)
            {
                CustomMessageBox.Show(LocalizationManager.Get("RestartError") + ex.Message, LocalizationManager.Get("Error"), CustomMessageBoxButton.OK, MainWindow.Instance);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown(exitCode);
        }

        private void SuccessLogLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the HTML log path; any failure shows a generic log error instead of the
                // exception details.
                Process.Start(App.LogPathHtml);
            }
            catch
            {
                CustomMessageBox.Show(LocalizationManager.Get("LogError"), LocalizationManager.Get("Error"), CustomMessageBoxButton.OK, MainWindow.Instance);
            }
        }
    }
}
