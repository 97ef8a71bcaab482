/*
 * Lets the user choose the folder holding the Ultima Online data files and stores that choice
 * through SettingsService. The constructor fills the controls from the saved settings and
 * validates the saved path. If that fails, it falls back to SettingsService.FindValidUOPaths.
 * ValidatePath runs after every edit, browse or detection and reports through SetValidationStatus,
 * which also sets _isValidPath and enables the OK button only for a valid folder. OK writes the
 * path and both check box values back to the settings and saves them before closing with a true
 * DialogResult.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UOAMClient.Services;

namespace UOAMClient
{
    public partial class UODataPathDialog : Window
    {
        private readonly SettingsService _settingsService;
        /// <summary>
        /// Written only by SetValidationStatus, so it reflects the most recent ValidatePath call;
        /// the OK handler does nothing while it is false.
        /// </summary>
        private bool _isValidPath = false;

        /// <summary>
        /// Filled only when OK succeeds; after Cancel it keeps its empty default, and RememberPath
        /// and AutoDetect keep true.
        /// </summary>
        public string SelectedPath { get; private set; } = string.Empty;
        public bool RememberPath { get; private set; } = true;
        public bool AutoDetect { get; private set; } = true;

        public UODataPathDialog(SettingsService settingsService)
        {
            InitializeComponent();
            _settingsService = settingsService;
            
            // Initialize with current settings
            PathTextBox.Text = _settingsService.Settings.UODataPath;
            RememberPathCheckBox.IsChecked = _settingsService.Settings.RememberLastPath;
            AutoDetectCheckBox.IsChecked = _settingsService.Settings.AutoDetectUOPath;
            
            // Validate initial path
            ValidatePath(PathTextBox.Text);
            
            // If no valid path, try auto-detection
            if (!_isValidPath)
            {
                // Auto-detection here runs whatever the AutoDetect check box says; only the
                // failure of the saved path triggers it.
                TryAutoDetect();
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select your Ultima Online data files folder (containing map*.mul, statics*.mul, staidx*.mul)"
            };
            
            // The browser opens at the typed folder only when that folder exists on disk.
            if (!string.IsNullOrEmpty(PathTextBox.Text) && System.IO.Directory.Exists(PathTextBox.Text))
            {
                dialog.SelectedPath = PathTextBox.Text;
            }
            
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PathTextBox.Text = dialog.SelectedPath;
                ValidatePath(dialog.SelectedPath);
            }
        }

        private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidatePath(PathTextBox.Text);
        }

        private void ValidatePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                SetValidationStatus("Please enter a folder path.", false);
                return;
            }

            if (!System.IO.Directory.Exists(path))
            {
                SetValidationStatus("Folder does not exist.", false);
                return;
            }

            // Only the files numbered 0 are required: a folder with map1.mul but no map0.mul still
            // fails, and the message lists every missing name.
            var requiredFiles = new[] { "map0.mul", "statics0.mul", "staidx0.mul" };
            var missingFiles = requiredFiles.Where(file => !System.IO.File.Exists(System.IO.Path.Combine(path, file))).ToArray();

            if (missingFiles.Length > 0)
            {
                SetValidationStatus($"Missing required files: {string.Join(", ", missingFiles)}", false);
                return;
            }

            // Check for additional map files
            var mapFiles = System.IO.Directory.GetFiles(path, "map*.mul");
            var staticsFiles = System.IO.Directory.GetFiles(path, "statics*.mul");
            var staidxFiles = System.IO.Directory.GetFiles(path, "staidx*.mul");

            // The counts come from wildcard matches that include the required files, so a folder
            // with only the three required files reports 1 map, 1 statics and 1 index file.
            SetValidationStatus($"Valid UO data folder found! ({mapFiles.Length} map files, {staticsFiles.Length} statics files, {staidxFiles.Length} index files)", true);
        }

        private void SetValidationStatus(string message, bool isValid)
        {
            _isValidPath = isValid;
            ValidationTextBlock.Text = message;
            ValidationTextBlock.Foreground = isValid ? 
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 128, 0)) :
                new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 0));
            OKButton.IsEnabled = isValid;
        }

        private void TryAutoDetect()
        {
            Console.WriteLine("Attempting to auto-detect UO data path...");
            
            // Only the first candidate is used, and it is validated like a typed path, so a first
            // candidate that fails leaves OK disabled.
            var validPaths = _settingsService.FindValidUOPaths();
            if (validPaths.Length > 0)
            {
                PathTextBox.Text = validPaths[0];
                ValidatePath(validPaths[0]);
                Console.WriteLine($"Auto-detected UO path: {validPaths[0]}");
            }
            else
            {
                Console.WriteLine("No valid UO data paths found automatically");
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isValidPath)
            {
                SelectedPath = PathTextBox.Text.Trim();
                // A null (indeterminate) check box state counts as unchecked.
                RememberPath = RememberPathCheckBox.IsChecked ?? false;
                AutoDetect = AutoDetectCheckBox.IsChecked ?? false;
                
                // The path goes through SetUODataPath while the two flags are written directly
                // onto Settings; SaveSettings then persists all three.
                _settingsService.SetUODataPath(SelectedPath);
                _settingsService.Settings.RememberLastPath = RememberPath;
                _settingsService.Settings.AutoDetectUOPath = AutoDetect;
                _settingsService.SaveSettings();
                
                DialogResult = true;
                Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
