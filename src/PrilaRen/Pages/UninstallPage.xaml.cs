/*
 * Confirmation step shown before uninstalling: it sets up a WizardPageBase shell with Uninstall
 * and Cancel buttons and a localized title. Pressing Uninstall only raises NextRequested for the
 * host to act on. Cancel asks for confirmation and exits with the user-cancel code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PrilaRen.Localization;

namespace PrilaRen.Pages
{
    public partial class UninstallPage : UserControl
    {
        public WizardPageBase WizardShell { get; }

        public event EventHandler NextRequested;

        public UninstallPage()
        {
            InitializeComponent();

            var uiConfig = UIConfig.Load();
            WizardShell = new WizardPageBase();
            WizardShell.SetSideImage(uiConfig);
            WizardShell.NextButtonVisibility = Visibility.Visible;
            WizardShell.CancelButtonVisibility = Visibility.Visible;
            WizardShell.CloseButtonVisibility = Visibility.Collapsed;
            WizardShell.SetText("NextButton", LocalizationManager.Get("Uninstall") ?? "");
            WizardShell.SetText("CancelButton", LocalizationManager.Get("Cancel") ?? "");

            UninstallTitle.Text = LocalizationManager.Get("UninstallTitle") ?? "";
            WizardShell.PageContent = this.Content as UIElement;

            // Next is routed to the event. NextButton_Click below is a separate handler that asks
            // the hosting MainWindow to show the progress page, and does nothing if the page is
            // not inside a MainWindow.
            WizardShell.NextButton.Click += (s, e) => NextRequested?.Invoke(this, EventArgs.Empty);
            WizardShell.CancelButton.Click += CancelButton_Click;

            // Enable Next by default
            WizardShell.NextButton.IsEnabled = true;
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Show progress page
            (Window.GetWindow(this) as MainWindow)?.ShowProgressPage();
        }

        /// <summary>
        /// Shuts down only on Yes; No leaves the page as it is.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var result = CustomMessageBox.Show(
                LocalizationManager.Get("CancelConfirmMessage"),
                LocalizationManager.Get("CancelConfirmTitle"),
                CustomMessageBoxButton.YesNo,
                MainWindow.Instance);

            if (result)
                Application.Current.Shutdown(App.INSTALLER_USER_CANCEL);
        }
    }
}
