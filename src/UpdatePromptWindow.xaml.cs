/*
 * Shows the current and latest version with patch notes, and lets the user either skip or download
 * and apply the update through UpdateService. UpdateButton_Click locks both buttons and shows a
 * progress bar fed by DownloadAndApplyUpdateAsync. On failure or exception it restores the buttons
 * and hides the bar so the user can retry. After a successful download UpdateApplied is true
 * whichever way the window closes, while DialogResult is true only if the user chooses to restart
 * now.
 */
using System;
using System.Windows;
using UOAMClient.Services;

namespace UOAMClient
{
    public partial class UpdatePromptWindow : Window
    {
        private readonly UpdateService _updateService;
        /// <summary>
        /// Set only after a successful download; callers read it through UpdateApplied, separately
        /// from DialogResult.
        /// </summary>
        private bool _updateApplied;

        public bool UpdateApplied => _updateApplied;

        public UpdatePromptWindow(UpdateService updateService)
        {
            InitializeComponent();

            _updateService = updateService;

            CurrentVersionText.Text = _updateService.CurrentVersion;
            NewVersionText.Text = _updateService.LatestVersion ?? "Unknown";
            PatchNotesText.Text = _updateService.PatchNotes ?? "No patch notes available.";
        }

        /// <summary>
        /// An async void handler gives callers no task to observe, so every error from the download
        /// is handled by this method's own catch block.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateButton.IsEnabled = false;
                SkipButton.IsEnabled = false;
                DownloadProgress.Visibility = Visibility.Visible;
                DownloadProgress.Value = 0;

                // Create progress reporter
                var progress = new Progress<int>(percent =>
                {
                    DownloadProgress.Value = percent;
                });

                var success = await _updateService.DownloadAndApplyUpdateAsync(progress);

                if (success)
                {
                    _updateApplied = true;
                    
                    var result = MessageBox.Show(
                        "Update downloaded successfully! The application will now restart to apply the update.\n\nClick OK to restart now.",
                        "Update Ready",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Information
                    );

                    if (result == MessageBoxResult.OK)
                    {
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        MessageBox.Show(
                            "The update will be applied when you close UOAM.",
                            "Update Pending",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );
                        // Declining the restart still leaves UpdateApplied true but closes with
                        // false, so callers can tell a pending update (true, false) from a skip
                        // (false, false).
                        DialogResult = false;
                        Close();
                    }
                }
                else
                {
                    MessageBox.Show(
                        "Failed to download the update. Please try again later or download manually.",
                        "Update Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    UpdateButton.IsEnabled = true;
                    SkipButton.IsEnabled = true;
                    DownloadProgress.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error during update: {ex.Message}",
                    "Update Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                UpdateButton.IsEnabled = true;
                SkipButton.IsEnabled = true;
                DownloadProgress.Visibility = Visibility.Collapsed;
            }
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
