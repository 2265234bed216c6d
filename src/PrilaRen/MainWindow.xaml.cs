/*
 * Runs the wizard's page flow. The constructor picks the first page from what Product has recorded
 * about the machine. Either first page's NextRequested leads to the progress page, and the
 * progress page's completion swaps in the success page. Each switch replaces the window's Content
 * with the new page's WizardShell. Product's flags and App's embedded metadata are read in the
 * constructor, so their values at that moment decide the title and the first page.
 */
using System.Windows;
using PrilaRen.Localization;
using PrilaRen.Pages;

namespace PrilaRen
{
    /// <summary>
    /// The wizard's window. Each page is shown by setting the window's content to its WizardShell.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set to the most recently constructed window, and nothing here clears it when the window
        /// closes.
        /// </summary>
        public static MainWindow Instance { get; private set; }

        /// <summary>
        /// Stays null when the uninstall page is shown, and ProgressPage then receives null.
        /// </summary>
        private OptionsPage optionsPage;

        public MainWindow()
        {
            InitializeComponent();
            Instance = this;

            var metadata = App.InstallerMetadataFromEmbedded;
            // Falls back to the localized title when the metadata is missing or its InstallerTitle
            // is empty.
            Title = !string.IsNullOrEmpty(metadata?.InstallerTitle) ? metadata.InstallerTitle : LocalizationManager.Get("Title");

            // The same version installed offers only its removal; anything else starts with the options.
            if (Product.SameMajMinRevVersion)
            {
                var uninstallPage = new UninstallPage();
                uninstallPage.NextRequested += (s, e) => ShowProgressPage();
                Content = uninstallPage.WizardShell;
            }
            else
            {
                optionsPage = new OptionsPage(metadata);
                optionsPage.NextRequested += (s, e) => ShowProgressPage();
                Content = optionsPage.WizardShell;
            }
        }

        public void ShowProgressPage()
        {
            var progressPage = new ProgressPage(Product.InstalledVersion, Product.UpgradeAvailable, App.InstallerMetadataFromEmbedded, optionsPage);
            progressPage.ProgressCompleted += (exitCode, productVersionInstalled, upgradeAvailable) =>
                Content = new SuccessPage(exitCode, productVersionInstalled, upgradeAvailable).WizardShell;
            Content = progressPage.WizardShell;
            // The progress page is shown before its work starts.
            progressPage.StartProgress();
        }
    }
}
