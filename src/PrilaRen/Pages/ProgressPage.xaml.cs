/*
 * Runs the install or uninstall work and drives the progress bar while it runs. StartProgress
 * stamps the start time and calls StartInstallerProgress, which starts a slow animation towards
 * 90% and then, on a background task, extracts the embedded payload and calls PerformInstall.
 * PerformInstall runs an optional uninstall of the existing version, the pre-phase options, the
 * main phase and the post-phase options, and each step runs only if the one before it succeeded.
 * Back on the UI thread the bar is finished to 100%, log links are written and ProgressCompleted
 * reports the exit code. The process id reported by the running actions is kept so Cancel can kill
 * it, and both animations share one DispatcherTimer field, so starting one stops the other.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using PrilaRen.Localization;


namespace PrilaRen.Pages
{
    public partial class ProgressPage : UserControl
    {
        public WizardPageBase WizardShell { get; }

        /// <summary>
        /// Raised once the work ends, with the exit code, the installed version passed to the
        /// constructor and the upgrade flag.
        /// </summary>
        public event Action<int, string, bool> ProgressCompleted;

        /// <summary>
        /// Id of the process most recently started by the payload actions, updated through the
        /// callbacks handed to them; zero means none yet, and Cancel tries to kill it only when it
        /// is positive.
        /// </summary>
        private int exeProcessId = 0;
        /// <summary>
        /// Current bar value in units of _progressBarMax, advanced by whichever animation timer is
        /// running.
        /// </summary>
        private int _progressValue = 0;

        private DispatcherTimer _progressTimer;
        /// <summary>
        /// Bar resolution: percentages are scaled to 0..1000, so a rate of 1 per tick moves the bar
        /// a tenth of a percent.
        /// </summary>
        private const int _progressBarMax = 1000;


        private string productVersionInstalled = null;
        private bool upgradeAvailable = false;

        public int ExitCode { get; private set; } = 0;

        private InstallerMetadataConfig installerMetadata;
        private OptionsPage optionsPage;

        /// <summary>
        /// A null productVersionInstalled or a true upgradeAvailable selects the install wording,
        /// and any other combination gets the uninstall wording. optionsPage may be null, in which
        /// case no options are run.
        /// </summary>
        public ProgressPage(string productVersionInstalled, bool upgradeAvailable, InstallerMetadataConfig installerMetadata, OptionsPage optionsPage = null)
        {
            this.productVersionInstalled = productVersionInstalled;
            this.upgradeAvailable = upgradeAvailable;
            this.installerMetadata = installerMetadata;
            this.optionsPage = optionsPage;

            InitializeComponent();
            // Pauses here whenever a debugger is attached.
            if (Debugger.IsAttached)
                Debugger.Break(); // Forces debugger to break at this point

            var uiConfig = UIConfig.Load();
            WizardShell = new WizardPageBase();
            WizardShell.SetSideImage(uiConfig);
            WizardShell.NextButtonVisibility = Visibility.Collapsed;
            WizardShell.CancelButtonVisibility = Visibility.Visible;
            WizardShell.CloseButtonVisibility = Visibility.Collapsed;
            WizardShell.SetText("CancelButton", LocalizationManager.Get("Cancel") ?? "");
            if (productVersionInstalled == null || upgradeAvailable)
            {
                ProgressTitle.Text = LocalizationManager.Get("ProgressTitle") ?? "";

                // Custom progress text from the embedded installer metadata is used when it is
                // non-empty; otherwise the localized default applies.
                if (App.InstallerMetadataFromEmbedded != null && !string.IsNullOrEmpty(App.InstallerMetadataFromEmbedded.ProgressTextInstall))
                    ProgressText.Text = App.InstallerMetadataFromEmbedded.ProgressTextInstall;
                else
                    ProgressText.Text = LocalizationManager.Get("ProgressText") ?? "";
            }
            else
            {
                ProgressTitle.Text = LocalizationManager.Get("ProgressTitleUninstall") ?? "";

                if (App.InstallerMetadataFromEmbedded != null && !string.IsNullOrEmpty(App.InstallerMetadataFromEmbedded.ProgressTextUninstall))
                    ProgressText.Text = App.InstallerMetadataFromEmbedded.ProgressTextUninstall;
                else
                    ProgressText.Text = LocalizationManager.Get("ProgressTextUninstall") ?? "";
            }
            WizardShell.PageContent = this.Content as UIElement;
            WizardShell.CancelButton.Click += CancelButton_Click;
        }

        /// <summary>
        /// On a confirmed cancel, kills the running action process if one is known and logs any
        /// failure to do so instead of rethrowing, for example when the process has already exited.
        /// It then stores the user-cancel code in ExitCode and shuts down with it.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            var result = CustomMessageBox.Show(
                LocalizationManager.Get("CancelConfirmMessage"),
                LocalizationManager.Get("CancelConfirmTitle"),
                CustomMessageBoxButton.YesNo,
                MainWindow.Instance);

            if (result)
            {
                if (exeProcessId > 0)
                {
                    try
                    {
                        Process process = Process.GetProcessById(exeProcessId);
                        process.Kill();
                    }
                    catch (Exception ex)
                    {
                        App.Logger.WriteLine($"Error killing process {exeProcessId}: {ex.Message}");
                    }
                }
                ExitCode = App.INSTALLER_USER_CANCEL;
                Application.Current.Shutdown(ExitCode);
            }
        }

        /// <summary>
        /// Entry point for the host; records the start time of day before any work begins and
        /// passes App.LogPathApp as the log path.
        /// </summary>
        public void StartProgress()
        {
            App.StartTime = DateTime.Now.TimeOfDay;
            StartInstallerProgress(App.LogPathApp);
        }

        /// <summary>
        /// Because this method is async void, exceptions are caught inside it and the outcome is
        /// reported only through ProgressCompleted. If the page content has no element named
        /// ProgressBar, the method returns at once and neither the work nor the event happens.
        /// </summary>
        public async void StartInstallerProgress(string logPath)
        {
            var progressBar = (WizardShell.PageContent as FrameworkElement)?.FindName("ProgressBar") as ProgressBar;
            if (progressBar == null)
                return;

            // Animate from 0 to 90 immediately
            StartSmoothProgress(progressBar, 0, 90, rate: 1, interval: upgradeAvailable ? 400 : 200);

            // The start animation is not awaited. At a rate of 1 per 200 ms (400 ms on upgrade) it
            // needs 900 ticks, about 3 or 6 minutes, to reach 90%, and it holds there if the work
            // takes longer. If the work finishes first, the animation is stopped wherever it
            // stands.
            int resultExitCode;
            try
            {
                // Extraction and install run on a thread-pool thread so the UI thread stays free
                // to tick the timer. ConfigureAwait(true) brings the continuation back to the UI
                // thread, which is needed before progressBar is touched again.
                resultExitCode = await Task.Run(async () =>
                {
                    // Extract actions.json in memory
                    PayloadActions pa;
                    try
                    {
                        // Extract embedded payload resources
                        pa = App.ExtractEmbeddedPayload(App.InstallerTempDir, false);
                    }
                    catch (Exception ex)
                    {
                        App.Logger.WriteLine("Failed extracting embedded payload resources: " + ex.Message);
                        // Any extraction exception maps to the extract-failure exit code, and
                        // PerformInstall is not attempted.
                        return App.INSTALLER_FAILURE_EXTRACT;
                    }

                    // A payload with no actions also counts as an extraction failure, and
                    // App.PayloadActionsFromEmbedded is set to an empty instance rather than left
                    // unchanged.
                    if (pa == null || pa.actions == null || pa.actions.Length == 0)
                    {
                        App.Logger.WriteLine($"No embedded actions.json parsed in-memory.");
                        App.PayloadActionsFromEmbedded = new PayloadActions();
                        return App.INSTALLER_FAILURE_EXTRACT;
                    }

                    // Must be stored before PerformInstall runs, because PerformInstall reads and
                    // deep-clones it.
                    App.PayloadActionsFromEmbedded = pa;

                    int installExit;
                    try
                    {
                        installExit = await PerformInstall(logPath).ConfigureAwait(false);
                    }
                    catch (Exception ex2)
                    {
                        App.Logger.WriteLine("PerformInstall threw: " + ex2.Message);
                        // Exceptions from PerformInstall are reported with the same
                        // extract-failure code, so that code alone does not tell extraction errors
                        // from install errors.
                        installExit = App.INSTALLER_FAILURE_EXTRACT;
                    }

                    return installExit;

                }).ConfigureAwait(true); // continue on UI thread after background work
            }
            catch (Exception ex)
            {
                App.Logger.WriteLine("Background work failed: " + ex.Message);
                resultExitCode = App.INSTALLER_FAILURE_EXTRACT;
            }

            // Complete to 100% and notify
            _progressTimer?.Stop();
            // Finishes from wherever the start animation stopped. From 90% (value 900), at 20 per
            // 10 ms, it takes five ticks to reach 1000 and a sixth to complete, about 60 ms.
            await SetProgressBarPercentageAsync(progressBar, 100, 20, intervalMs: 10);

            // Write run-log shortcut/html
            App.WriteLogLinks(resultExitCode);

            // Raised on the UI thread, after the log links have been written.
            ProgressCompleted?.Invoke(resultExitCode, productVersionInstalled, upgradeAvailable);
        }

        /// <summary>
        /// Smoothly sets the progress bar value from its current value to the specified percentage (0-100).
        /// </summary>
        /// <param name="progressBar">The progress bar control.</param>
        /// <param name="percent">Target value (0-100).</param>
        /// <param name="rate">Increment per timer tick (default: 10).</param>
        /// <param name="intervalMs">Timer interval in ms (default: 100).</param>
        private async System.Threading.Tasks.Task SetProgressBarPercentageAsync(ProgressBar progressBar, int percent, int rate = 10, int intervalMs = 100)
        {
            if (progressBar == null)
                return;

            // Stops any running animation first, since both animations share _progressTimer and
            // _progressValue.
            _progressTimer?.Stop();

            percent = Math.Max(0, Math.Min(100, percent));
            // The start is re-derived from the bar's current value, rounded down to a whole
            // percent: a value of 905 gives 90% and restarts the bar at 900.
            int currentPercent = (int)(progressBar.Value * 100 / _progressBarMax);
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            int startValue = (int)(_progressBarMax * currentPercent / 100.0);
            int targetValue = (int)(_progressBarMax * percent / 100.0);
            _progressValue = startValue;
            progressBar.Maximum = _progressBarMax;
            progressBar.Value = startValue;
            _progressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(intervalMs)
            };
            _progressTimer.Tick += (s, e) =>
            {
                if (_progressValue < targetValue)
                {
                    _progressValue = Math.Min(_progressValue + rate, targetValue);
                    progressBar.Value = _progressValue;
                }
                else
                {
                    progressBar.Value = targetValue;
                    _progressTimer.Stop();
                    // Completing the source on the stopping tick is what lets the awaiting caller
                    // continue. A target below the start jumps straight to the target on the first
                    // tick.
                    tcs.SetResult(true);
                }
            };
            _progressTimer.Start();

            await tcs.Task;
        }


        /// <summary>
        /// Smoothly animates the progress bar from startPercent (0-100 scale) to targetPercent (0-100 scale).
        /// </summary>
        private void StartSmoothProgress(ProgressBar progressBar, int startPercent, int targetPercent, int rate = 10, int interval = 100)
        {

            // Both ends are clamped to 0..100 and scaled to the 0..1000 bar range. Unlike
            // SetProgressBarPercentageAsync, this resets the bar to startPercent instead of
            // continuing from its current value.
            startPercent = Math.Max(0, Math.Min(100, startPercent));
            targetPercent = Math.Max(0, Math.Min(100, targetPercent));
            int startValue = (int)(_progressBarMax * startPercent / 100.0);
            int targetValue = (int)(_progressBarMax * targetPercent / 100.0);
            _progressValue = startValue;
            progressBar.Maximum = _progressBarMax;
            progressBar.Value = startValue;
            // Replaces any earlier animation. Nothing waits on this timer, so the caller returns
            // at once while the ticks continue on the dispatcher.
            _progressTimer?.Stop();
            _progressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(interval)
            };
            _progressTimer.Tick += (s, e) =>
            {
                if (_progressValue < targetValue)
                {
                    _progressValue = Math.Min(_progressValue + rate, targetValue);
                    progressBar.Value = _progressValue;
                }
                else
                {
                    progressBar.Value = targetValue;
                    // Only stops the timer; nothing is signalled when the target is reached.
                    _progressTimer.Stop();
                }
            };
            _progressTimer.Start();
        }

        /// <summary>
        /// Runs the whole sequence and returns either success or the code of the first step that
        /// failed. All steps use a deep copy of the embedded actions and App.InstallerPayloadDir as
        /// their base directory.
        /// </summary>
        private async Task<int> PerformInstall(string logPath)
        {
            //main uninstall if product existing version is installed
            int exitCode = -1;

            // When Product.SameMajMinRevVersion is true the main phase is "uninstall" and no
            // options run; otherwise it is "install".
            bool isSame = Product.SameMajMinRevVersion;
            string phase = isSame ? "uninstall" : "install";

            PayloadActions pa = App.PayloadActionsFromEmbedded.CloneDeep();

            string actionsBaseDir = App.InstallerPayloadDir;

            // For "general" payloads with an upgrade available, the installed version is
            // uninstalled first and its result gates every later step. In all other cases the -1
            // starting value is replaced by success.
            if (App.PayloadActionsFromEmbedded.type == "general" && Product.UpgradeAvailable)
            {
                exitCode = await pa.UninstallExisting(productVersionInstalled, actionsBaseDir, actionsBaseDir, logPath, App.SafeLog, id => exeProcessId = id).ConfigureAwait(false);
            }
            else if (exitCode == -1)
            {
                exitCode = App.INSTALLER_SUCCESS;
            }

            // Split selected options by action phase (preActions or postActions) for general type
            InstallerOption[] preActionsOptions = null;
            InstallerOption[] postActionsOptions = null;
            // Options are considered only for the install phase and only when an options page was
            // supplied.
            if (phase == "install" && optionsPage != null)
            {
                var selectedOptions = optionsPage.GetSelectedOptions();
                if (selectedOptions != null && selectedOptions.Length > 0)
                {
                    // Debug logging for option phases
                    App.Logger?.WriteLine($"Total selected options: {selectedOptions.Length}");
                    foreach (var opt in selectedOptions)
                    {
                        App.Logger?.WriteLine($"Option '{opt.Name}' (Id: {opt.Id}) has ActionPhase: '{opt.ActionPhase ?? "(null)"}'");
                    }

                    // Split by explicit phase (case-insensitive)
                    preActionsOptions = selectedOptions.Where(o => string.Equals(o.ActionPhase, "preActions", StringComparison.OrdinalIgnoreCase)).ToArray();
                    // The split checks for "preActions" alone, ignoring case, and any other value,
                    // including null or empty, goes to the post list. For example, phases
                    // "PreActions", null and "postActions" give one pre option and two post
                    // options.
                    postActionsOptions = selectedOptions.Where(o => !string.Equals(o.ActionPhase, "preActions", StringComparison.OrdinalIgnoreCase)).ToArray(); // Everything else
                    
                    App.Logger?.WriteLine($"Categorized as preActions: {preActionsOptions.Length}, postActions: {postActionsOptions.Length}");
                }
            }

            // Execute preActions options first. Stop on failure.
            if (exitCode == App.INSTALLER_SUCCESS && preActionsOptions != null && preActionsOptions.Length > 0)
            {
                // Pre options run before the main phase; a failure there skips both the main phase
                // and the post options.
                App.Logger?.WriteLine($"Executing {preActionsOptions.Length} preActions option(s)...");
                exitCode = await ExecuteOptionsAsync(preActionsOptions, actionsBaseDir, logPath);
            }

            // Execute main phase. Stop on failure.
            if (exitCode == App.INSTALLER_SUCCESS)
            {
                // The callback records each process the phase starts, so Cancel can kill it.
                exitCode = await pa.ExecutePhaseAsync(phase, actionsBaseDir, actionsBaseDir, logPath, App.SafeLog, id => exeProcessId = id).ConfigureAwait(false);
            }

            // Post options run only when the uninstall, the pre options and the main phase all
            // returned success.
            if (exitCode == App.INSTALLER_SUCCESS && postActionsOptions != null && postActionsOptions.Length > 0)
            {
                App.Logger?.WriteLine($"Executing {postActionsOptions.Length} postActions option(s)...");
                exitCode = await ExecuteOptionsAsync(postActionsOptions, actionsBaseDir, logPath);
            }

            return exitCode;
        }

        /// <summary>
        /// Execute options as separate PayloadActions with type="option"
        /// </summary>
        private async Task<int> ExecuteOptionsAsync(InstallerOption[] options, string actionsBaseDir, string logPath)
        {
            // Starts as success and changes only on the first failure, which is then kept. If
            // option A fails with 5 and option B fails with 7, the result is 5, though B still
            // runs.
            int exitCode = App.INSTALLER_SUCCESS;

            foreach (var option in options)
            {
                // Options without actions are logged and skipped without affecting the result.
                if (option.Actions == null || option.Actions.Length == 0)
                {
                    App.Logger?.WriteLine($"Option '{option.Name}' has no actions to execute.");
                    continue;
                }

                // Each option runs as its own PayloadActions of type "option", through the same
                // install-phase executor as the main payload.
                App.Logger?.WriteLine($"Executing option: {option.Name}");

                // Create a PayloadActions object with type="option" and the option's actions
                var optionPayload = new PayloadActions
                {
                    type = "option",
                    actions = option.Actions
                };

                // Execute the option's actions
                int optionExitCode = await optionPayload.ExecutePhaseAsync(
                    "install",
                    actionsBaseDir,
                    actionsBaseDir,
                    logPath,
                    App.SafeLog,
                    id => exeProcessId = id
                ).ConfigureAwait(false);

                if (optionExitCode != App.INSTALLER_SUCCESS)
                {
                    App.Logger?.WriteLine($"Option '{option.Name}' failed with exit code {optionExitCode}");
                    if (exitCode == App.INSTALLER_SUCCESS)
                        exitCode = optionExitCode; // Record first failure
                    // Continue with remaining options instead of breaking
                }
                else
                {
                    App.Logger?.WriteLine($"Option '{option.Name}' completed successfully.");
                }
            }

            return exitCode;
        }
    }
}
