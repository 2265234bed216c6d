/*
 * Shows a modal WPF dialog whose message text may contain <a>…</a> spans, which become clickable
 * links that open the enclosed path through the shell. Callers use the static Show or ShowEx.
 * ShowEx reads localized button captions, builds the window, applies font and wrapping settings,
 * measures the message to pick a width when none is given, then runs ShowDialog. The constructor
 * fills the RichTextBox through BuildFlowDocumentFromMessage and picks which buttons show. The
 * button handlers set Result and DialogResult, which ends ShowDialog and becomes the bool returned
 * to the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;

namespace PrilaRen
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// The text properties are set once by the constructor, and because DataContext is this
        /// instance they can be reached by binding expressions in the window.
        /// </summary>
        public string Message { get; set; }
        public string TitleText { get; set; }
        public string YesText { get; set; }
        public string NoText { get; set; }
        public string OkText { get; set; }
        /// <summary>
        /// Only the button handlers set this. Yes and OK set true, No sets false, and closing the
        /// window any other way leaves it false.
        /// </summary>
        public bool Result { get; private set; }

        /// <summary>
        /// Only YesNo is tested by name; every other value shows the single OK button.
        /// </summary>
        public CustomMessageBoxButton ButtonMode { get; set; }

        /// <summary>
        /// width and height are optional: the branches below choose a SizeToContent mode from which
        /// of them is given, and resizable maps to ResizeMode at the end.
        /// </summary>
        public CustomMessageBox(string message, string title, CustomMessageBoxButton buttonMode,
                                string yesText, string noText, string okText,
                                double? width = null, double? height = null, bool resizable = false)
        {
            InitializeComponent();

            Message = message;
            TitleText = title;
            YesText = yesText;
            NoText = noText;
            OkText = okText;
            ButtonMode = buttonMode;

            DataContext = this;
            Title = title;
            // FindName returns null when no element has that name; the document then stays at the
            // control's default and no links are built.
            var richText = this.FindName("MessageRichTextBox") as RichTextBox;
            if (richText != null)
            {
                richText.Document = BuildFlowDocumentFromMessage(Message);
            }

            if (buttonMode == CustomMessageBoxButton.YesNo)
            {
                YesButton.Content = yesText;
                NoButton.Content = noText;
                YesButton.Visibility = Visibility.Visible;
                NoButton.Visibility = Visibility.Visible;
                OkButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                OkButton.Content = okText;
                OkButton.Visibility = Visibility.Visible;
                YesButton.Visibility = Visibility.Collapsed;
                NoButton.Visibility = Visibility.Collapsed;
            }


            // If both provided treat as manual size
            if (width.HasValue || height.HasValue)
            {
                // With both values the size is fixed. With only one, that dimension is fixed and
                // the other is NaN (auto) so SizeToContent grows it; for example, width 500 alone
                // gives a 500-wide window whose height follows the content.
                if (width.HasValue && height.HasValue)
                {
                    SizeToContent = SizeToContent.Manual;
                    Width = width.Value;
                    Height = height.Value;
                }
                else if (width.HasValue && !height.HasValue)
                {
                    SizeToContent = SizeToContent.Height;
                    Width = width.Value;
                    Height = double.NaN;
                }
                else if (!width.HasValue && height.HasValue)
                {
                    SizeToContent = SizeToContent.Width;
                    Height = height.Value;
                    Width = double.NaN;
                }
            }
            else
            {
                // When no size is requested, the Spacer element is shown and an 8-unit top margin
                // separates the buttons from the message.
                Spacer.Visibility = Visibility.Visible;
                ButtonsPanel.Margin = new Thickness(0, 8, 0, 0);
            }

            ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.NoResize;
        }

        /// <summary>
        /// Splits message around each &lt;a&gt;…&lt;/a&gt; match into plain Runs and Hyperlinks
        /// inside one Paragraph; null or empty input yields a document with one empty paragraph.
        /// For "See &lt;a&gt;C:\logs\a.txt&lt;/a&gt; now" it adds Run "See ", then a Hyperlink
        /// showing "a.txt" whose Tag and ToolTip hold "C:\logs\a.txt", then Run " now".
        /// </summary>
        private System.Windows.Documents.FlowDocument BuildFlowDocumentFromMessage(string message)
        {
            var doc = new System.Windows.Documents.FlowDocument();
            var para = new System.Windows.Documents.Paragraph();

            if (!string.IsNullOrEmpty(message))
            {
                // The lazy match keeps two links on one line separate, Singleline lets a link span
                // line breaks, and IgnoreCase also accepts <A>.
                string pattern = @"<a>(.*?)</a>";
                var matches = System.Text.RegularExpressions.Regex.Matches(message, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

                // lastPos marks the end of the last consumed match, so text between matches is
                // emitted exactly once and in order.
                int lastPos = 0;
                foreach (System.Text.RegularExpressions.Match m in matches)
                {
                    // preceding text
                    if (m.Index > lastPos)
                    {
                        string before = message.Substring(lastPos, m.Index - lastPos);
                        para.Inlines.Add(new System.Windows.Documents.Run(before));
                    }

                    string inner = m.Groups[1].Value;
                    // Only the file name part is displayed; a path ending in a directory separator
                    // gives an empty name, so the link text is empty while Tag still holds the
                    // full text.
                    string display = System.IO.Path.GetFileName(inner);
                    var hyperlink = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(display));
                    // Tag carries the full inner text that FlowDocHyperlink_Click later opens.
                    hyperlink.Tag = inner;
                    hyperlink.ToolTip = inner;
                    hyperlink.Click += FlowDocHyperlink_Click;
                    para.Inlines.Add(hyperlink);

                    lastPos = m.Index + m.Length;
                }

                // remaining text
                if (lastPos < message.Length)
                {
                    string tail = message.Substring(lastPos);
                    para.Inlines.Add(new System.Windows.Documents.Run(tail));
                }
            }

            doc.Blocks.Add(para);
            return doc;
        }

        /// <summary>
        /// Returns if the sender is not a Hyperlink or has no string Tag. Otherwise it hands the
        /// Tag to the shell, which opens it with its associated handler, and drops any exception so
        /// the dialog stays open.
        /// </summary>
        private void FlowDocHyperlink_Click(object sender, RoutedEventArgs e)
        {
            var hyperlink = sender as System.Windows.Documents.Hyperlink;
            if (hyperlink == null) return;
            string path = hyperlink.Tag as string;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch
            {
                // swallow - caller can inspect logs if needed
            }
        }

        /// <summary>
        /// Setting DialogResult closes the window and becomes the value that ShowDialog returns in
        /// ShowEx.
        /// </summary>
        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            this.DialogResult = true;
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            this.DialogResult = false;
        }

        /// <summary>
        /// OK reports true, the same as Yes.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Result = true;
            this.DialogResult = true;
        }

        // Show with buttonMode only (overload)
        public static bool Show(string message, string title, CustomMessageBoxButton buttonMode = CustomMessageBoxButton.YesNo, Window owner = null)
        {
            // Default: wrap text and size the width to the content
            return ShowEx(message, title, buttonMode, owner, width: null, height: null, resizable: false, wrapText: true, monoFont: false);
        }

        // Overload that accepts optional width/height. Keeps the original default parameters above intact.
        // New flags:
        // wrapText: true -> wrap text; false -> prevent wrapping
        // monoFont: true -> use Consolas and allow horizontal scrolling when needed
        public static bool ShowEx(string message, string title, CustomMessageBoxButton buttonMode, Window owner = null, double? width = null, double? height = null, bool resizable = false, bool wrapText = true, bool monoFont = false)
        {
            // Use same localization keys as before
            string yesText = Localization.LocalizationManager.Get("Yes");
            string noText = Localization.LocalizationManager.Get("No");
            string okText = Localization.LocalizationManager.Get("OK");

            // Create first, apply wrapping settings BEFORE ShowDialog so measurements happen with desired settings
            CustomMessageBox box = new CustomMessageBox(message, title, buttonMode, yesText, noText, okText, width, height, resizable);

            // Apply wrapping/mono-font preferences now (prevents text box from being larger than window)
            MessageBoxWrapping(box, wrapText, monoFont);

            // Fit the width to the longest line, capped to 90% of the current screen width
            if (!width.HasValue)
            {
                // This runs after MessageBoxWrapping, so a monoFont request is already applied and
                // the text is measured in Consolas. Any failure while measuring leaves the size
                // the constructor chose.
                try
                {
                    var richText = box.FindName("MessageRichTextBox") as RichTextBox;
                    if (richText != null)
                    {
                        string msg = box.Message ?? string.Empty;
                        // Links are replaced by the file name they will display, so the measured
                        // text matches what the user sees.
                        string stripped = System.Text.RegularExpressions.Regex.Replace(msg, @"<a>(.*?)</a>", m => System.IO.Path.GetFileName(m.Groups[1].Value), System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

                        // CRLF is normalized first so each line is measured once; empty lines are
                        // skipped because they add no width.
                        string[] lines = stripped.Replace("\r\n", "\n").Split('\n');
                        double maxLine = 0;
                        var fontFamily = richText.FontFamily ?? new FontFamily("Segoe UI");
                        double fontSize = richText.FontSize;
                        var typeface = new Typeface(fontFamily, richText.FontStyle, richText.FontWeight, richText.FontStretch);
                        double pixelsPerDip = 1.0;
                        // pixelsPerDip falls back to 1.0, which treats the display as 96 DPI, if
                        // the DPI cannot be read.
                        try { pixelsPerDip = VisualTreeHelper.GetDpi(richText).PixelsPerDip; } catch { pixelsPerDip = 1.0; }

                        foreach (var l in lines)
                        {
                            if (string.IsNullOrEmpty(l)) continue;
                            var f = new FormattedText(l, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, pixelsPerDip);
                            // WidthIncludingTrailingWhitespace counts trailing spaces, so lines
                            // padded with spaces are measured at full length.
                            maxLine = Math.Max(maxLine, f.WidthIncludingTrailingWhitespace);
                        }

                        // A longest line of 400 gives 480; with a 1920-wide work area the cap is
                        // 1728, so 480 is used. A longest line of 100 gives 180, which is raised
                        // to the 300 floor. A message of only empty lines measures 0 and also ends
                        // at 300.
                        double desiredWidth = maxLine + 80;

                        // SystemParameters.WorkArea is the primary display's work area, excluding
                        // the taskbar.
                        double maxAllowedWidth = SystemParameters.WorkArea.Width * 0.9;

                        double finalWidth = Math.Min(desiredWidth, maxAllowedWidth);

                        if (finalWidth < 300) finalWidth = 300;

                        // Width becomes fixed and only the height follows the content.
                        box.SizeToContent = SizeToContent.Height;
                        box.Width = finalWidth;
                    }
                }
                catch
                {
                    // measuring is best effort - keep the default size
                }
            }

            box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // ensure the window will actually receive the initial paint and be interactive
            box.Topmost = true;
            // Topmost is raised so the dialog appears above other windows; the Loaded handler
            // below lowers it again after activating.
            box.ShowInTaskbar = true;
            try
            {
                // The owner is set only when that window is visible; any exception here is ignored
                // and the dialog then shows without an owner.
                if (owner != null && owner.IsVisible)
                {
                    box.Owner = owner;
                }
            }
            catch
            {
                // swallow - defensive, owner may be closed or disposed after paint
            }

            // If only height provided, size to width; if only width provided, size to height
            if (!height.HasValue && width.HasValue)
            {
                // These override the earlier mode when exactly one dimension was given. With only
                // a height, SizeToContent.Width replaces the Height mode set by the measuring
                // step, so the width again follows the content.
                box.SizeToContent = SizeToContent.Height;
            }
            else if (!width.HasValue && height.HasValue)
            {
                box.SizeToContent = SizeToContent.Width;
            }

            // Ensure the window is activated as soon as it is loaded (so user can interact immediately)
            box.Loaded += (s, e) =>
            {
                var w = s as Window;
                if (w != null)
                {
                    w.Activate();
                    w.Focus();
                    // lower Topmost after activation so it behaves normally afterwards
                    w.Topmost = false;
                }
            };

            // ShowDialog blocks until DialogResult is set or the window closes; closing without a
            // button leaves null, which returns false.
            bool? r = box.ShowDialog();
            return r == true;
         }

        /// <summary>
        /// Adjusts the message RichTextBox after construction and returns quietly if the box or the
        /// named control is absent. monoFont takes precedence: it sets Consolas, a 2000-wide page
        /// and a horizontal scroll bar whatever wrapText says.
        /// </summary>
        private static void MessageBoxWrapping(CustomMessageBox box, bool wrapText, bool monoFont)
        {
            if (box == null) return;
            var rich = box.FindName("MessageRichTextBox") as System.Windows.Controls.RichTextBox;
            if (rich == null) return;

            if (monoFont)
            {
                // Use Consolas for aligned code-like output and disable wrapping
                var mono = new System.Windows.Media.FontFamily("Consolas");
                rich.FontFamily = mono;
                rich.Document.PageWidth = 2000; // large page width to avoid forced wrapping
                rich.HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
            }
            else
            {
                // Allow wrapping naturally; when wrapping is off, the same wide page as above keeps
                // lines whole and a horizontal scroll bar shows.
                rich.Document.PageWidth = wrapText ? double.NaN : 2000;
                // With wrapping, the page width is NaN so text wraps to the control width, and the
                // horizontal scroll bar is disabled. Without wrapping, lines stay whole up to 2000
                // wide and a scroll bar appears as needed.
                rich.HorizontalScrollBarVisibility = wrapText ? System.Windows.Controls.ScrollBarVisibility.Disabled : System.Windows.Controls.ScrollBarVisibility.Auto;
            }
        }

        // Reuse existing hyperlink handler semantics: open the file in default app
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Same steps as FlowDocHyperlink_Click: it needs a Hyperlink sender with a non-empty
            // string Tag, opens that Tag through the shell and ignores failures.
            var hyperlink = sender as System.Windows.Documents.Hyperlink;
            if (hyperlink == null) return;
            string path = hyperlink.Tag as string;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch
            {
                // swallow - caller can inspect logs if needed
            }
        }
    }
}
