/*
 * Base control for wizard pages: registers visibility properties for the Next, Options, Cancel and
 * Close buttons, plus a PageContent element that derived pages fill. The constructor fills the
 * header text blocks from embedded installer metadata, falling back to localized strings.
 * SetSideImage loads a sidebar picture and sizes the image and the page to its pixel dimensions,
 * while SetText writes text into a named TextBlock or Button and refreshes its Visibility binding.
 * Derived pages override the empty click handlers and the Title property.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace PrilaRen
{
    /// <summary>
    /// Interaction logic for WizardPageBase.xaml
    /// </summary>
    public partial class WizardPageBase : UserControl
    {
        // Dependency properties for buttons
        public static readonly DependencyProperty NextButtonVisibilityProperty =
            DependencyProperty.Register("NextButtonVisibility", typeof(Visibility), typeof(WizardPageBase), new PropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Like Next, this and the two buttons below default to Collapsed, so a derived page must
        /// set each button it wants shown.
        /// </summary>
        public static readonly DependencyProperty OptionsButtonVisibilityProperty =
            DependencyProperty.Register("OptionsButtonVisibility", typeof(Visibility), typeof(WizardPageBase), new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty CancelButtonVisibilityProperty =
            DependencyProperty.Register("CancelButtonVisibility", typeof(Visibility), typeof(WizardPageBase), new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty CloseButtonVisibilityProperty =
            DependencyProperty.Register("CloseButtonVisibility", typeof(Visibility), typeof(WizardPageBase), new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty PageContentProperty =
            DependencyProperty.Register("PageContent", typeof(UIElement), typeof(WizardPageBase), new PropertyMetadata(null));

        public WizardPageBase()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent because the SideImage field is only assigned
            // there.
            SideImage.TargetUpdated += SideImage_TargetUpdated;

            // Set header title, default to the localized title
            string title = PrilaRen.Localization.LocalizationManager.Get("Title");
            // The metadata title replaces the localized one only when it is non-empty.
            if (App.InstallerMetadataFromEmbedded != null && !string.IsNullOrEmpty(App.InstallerMetadataFromEmbedded.InstallerTitle))
            {
                title = App.InstallerMetadataFromEmbedded.InstallerTitle;
            }
            // The null-coalescing fallback keeps a missing localization entry from writing null.
            SetText("TextBlockTitle", title ?? string.Empty);

            // version from metadata
            if (App.InstallerMetadataFromEmbedded?.ProductIds == null || App.InstallerMetadataFromEmbedded.ProductIds.Length == 0 || App.InstallerMetadataFromEmbedded.ProductIds[0] == "msstore")
                TextBlockProduct.Visibility = Visibility.Collapsed;
            else
                SetText("TextBlockProduct", PrilaRen.Localization.LocalizationManager.Get("Product") + " " + String.Join(", ", App.InstallerMetadataFromEmbedded.ProductIds));
            // With no metadata, the null-conditional access yields null and the text is just the
            // label followed by a space.
            SetText("TextBlockVersion", PrilaRen.Localization.LocalizationManager.Get("Version") + " " + App.InstallerMetadataFromEmbedded?.Version);
        }

        // Virtual property for the title of the page
        public virtual string Title
        {
            // The base page has no title; derived pages override this.
            get { return string.Empty; }
        }

        // Expose dependency properties
        public Visibility NextButtonVisibility
        {
            get { return (Visibility)GetValue(NextButtonVisibilityProperty); }
            set { SetValue(NextButtonVisibilityProperty, value); }
        }

        public Visibility OptionsButtonVisibility
        {
            get { return (Visibility)GetValue(OptionsButtonVisibilityProperty); }
            set { SetValue(OptionsButtonVisibilityProperty, value); }
        }

        public Visibility CancelButtonVisibility
        {
            get { return (Visibility)GetValue(CancelButtonVisibilityProperty); }
            set { SetValue(CancelButtonVisibilityProperty, value); }
        }

        public Visibility CloseButtonVisibility
        {
            get { return (Visibility)GetValue(CloseButtonVisibilityProperty); }
            set { SetValue(CloseButtonVisibilityProperty, value); }
        }

        // Virtual methods for button click events
        protected virtual void NextButton_Click(object sender, RoutedEventArgs e) { }
        /// <summary>
        /// The base handlers do nothing; derived pages override only the ones their visible buttons
        /// need.
        /// </summary>
        protected virtual void OptionsButton_Click(object sender, RoutedEventArgs e) { }
        protected virtual void CancelButton_Click(object sender, RoutedEventArgs e) { }
        protected virtual void CloseButton_Click(object sender, RoutedEventArgs e) { }
        /// <summary>
        /// Whenever a binding updates the image target, the control width is matched to the
        /// bitmap's pixel width; non-bitmap sources leave the width untouched.
        /// </summary>
        private void SideImage_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            if (sender is Image imageControl && imageControl.Source is BitmapSource bitmapSource)
            {
                imageControl.Width = bitmapSource.PixelWidth;
            }
        }

        public void SetSideImage(UIConfig config)
        {
            try
            {
                string imagePath = "pack://application:,,,/" + config.sidebarImage;
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(imagePath, UriKind.Absolute);
                // OnLoad decodes the image during EndInit, so its pixel sizes can be read
                // immediately below.
                bi.CacheOption = BitmapCacheOption.OnLoad; // ensures source decoded
                bi.EndInit();
                SideImage.Source = bi;
                if (SideImage.Source is BitmapSource bmpSource)
                {
                    // A 164×314 image sets the image width to 164 and the whole page height to
                    // 314.
                    SideImage.Width = bmpSource.PixelWidth;
                    this.Height = bmpSource.PixelHeight;
                }
            }
            catch (Exception ex)
            {
                // On any load failure, the image is cleared and the error is logged without
                // rethrowing.
                SideImage.Source = null;
                App.Logger.WriteLine($"Error loading side image from {config.sidebarImage}: {ex.Message}");
            }
        }

        public void SetText(string controlName, string title)
        {
            // FindName returns null for an unknown name, and controls other than TextBlock or
            // Button match neither branch, so the call does nothing then.
            object control = this.FindName(controlName);
            if (control is TextBlock textBlock)
            {
                textBlock.Text = title;
                // UpdateTarget makes an existing Visibility binding re-read its source now rather
                // than waiting for a change notification.
                var expression = textBlock.GetBindingExpression(TextBlock.VisibilityProperty);
                if (expression != null)
                {
                    expression.UpdateTarget();
                }
            }
            else if (control is Button button)
            {
                button.Content = title;
                var expression = button.GetBindingExpression(Button.VisibilityProperty);
                if (expression != null)
                {
                    expression.UpdateTarget();
                }
            }
        }

        // Expose the PageContent property for external access
        public UIElement PageContent
        {
            get { return (UIElement)GetValue(PageContentProperty); }
            set { SetValue(PageContentProperty, value); }
        }
    }
}
