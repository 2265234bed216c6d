/*
 * Builds the option-selection step of the wizard. The constructor wraps the page's XAML content in
 * a WizardPageBase shell set up as an Install/Cancel step, and copies each configured option into
 * a bindable OptionItem shown in OptionsListView. Clicking Next only raises NextRequested, and the
 * host decides what follows. GetSelectedOptions later turns the user's ticks back into
 * InstallerOption records, so OptionItems must be filled by the constructor before it is called.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PrilaRen.Localization;
using PrilaRen;

namespace PrilaRen.Pages
{
    public partial class OptionsPage : UserControl
    {
        /// <summary>
        /// Shell that holds the buttons and side image; this page's content is moved into it as
        /// PageContent.
        /// </summary>
        public WizardPageBase WizardShell { get; }

        public event EventHandler NextRequested;

        public ObservableCollection<OptionItem> OptionItems { get; set; }

        public OptionsPage(InstallerMetadataConfig config)
        {
            InitializeComponent();

            var uiConfig = UIConfig.Load();
            WizardShell = new WizardPageBase();
            WizardShell.SetSideImage(uiConfig);
            WizardShell.NextButtonVisibility = Visibility.Visible;
            WizardShell.OptionsButtonVisibility = Visibility.Collapsed;
            WizardShell.CancelButtonVisibility = Visibility.Visible;
            WizardShell.CloseButtonVisibility = Visibility.Collapsed;
            // The Next button carries the localized "Install" text; a missing string becomes an
            // empty label rather than null.
            WizardShell.SetText("NextButton", LocalizationManager.Get("Install") ?? "");
            WizardShell.SetText("CancelButton", LocalizationManager.Get("Cancel") ?? "");
            // Hands the XAML-defined controls of this page to the shell, which lays them out
            // inside its own frame.
            WizardShell.PageContent = this.Content as UIElement;

            // Next does no navigation itself; subscribers to NextRequested receive this page as
            // the sender.
            WizardShell.NextButton.Click += (s, e) => NextRequested?.Invoke(this, EventArgs.Empty);
            WizardShell.CancelButton.Click += CancelButton_Click;

            // Populate options from installer configuration
            OptionItems = new ObservableCollection<OptionItem>();
            // With no config or no Options, the list stays empty and GetSelectedOptions returns an
            // empty array.
            if (config?.Options != null)
            {
                foreach (var opt in config.Options)
                {
                    OptionItems.Add(new OptionItem
                    {
                        Id = opt.Id,
                        Name = opt.Name,
                        IsChecked = opt.DefaultChecked,
                        ActionPhase = opt.ActionPhase,
                        Actions = opt.Actions
                    });
                }
            }

            OptionsListView.ItemsSource = OptionItems;
        }

        /// <summary>
        /// Asks for confirmation and ends the application with the user-cancel exit code only when
        /// the answer is Yes.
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

        /// <summary>
        /// Returns only the ticked items, in list order, as new InstallerOption objects, and
        /// DefaultChecked carries the current tick state, which is true for every returned item.
        /// For example, three options with only the second ticked yield a one-element array.
        /// </summary>
        public InstallerOption[] GetSelectedOptions()
        {
            return OptionItems
                .Where(item => item.IsChecked)
                .Select(item => new InstallerOption
                {
                    Id = item.Id,
                    Name = item.Name,
                    DefaultChecked = item.IsChecked,
                    ActionPhase = item.ActionPhase,
                    Actions = item.Actions
                })
                .ToArray();
        }
    }

    /// <summary>
    /// Bindable row for one option; only IsChecked raises PropertyChanged, so the other properties
    /// are not reported to bindings when they change.
    /// </summary>
    public class OptionItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ActionPhase { get; set; }

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Raising the event only on a real change avoids redundant notifications when a
                // binding writes back the same value.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        public PayloadActionItem[] Actions { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
