/*
 * Edits the auto-record flag and the house record filename on the shared settings object. The
 * filename is shown without its ".csv" extension and gets it back on save, with a blank entry
 * becoming "Houses". Save writes both values and persists them, while Cancel leaves the settings
 * untouched.
 */
using System.Windows;
using UOAMClient.Services;

namespace UOAMClient
{
    /// <summary>
    /// Interaction logic for HouseDetectionSettingsWindow.xaml
    /// </summary>
    public partial class HouseDetectionSettingsWindow : Window
    {
        private readonly SettingsService _settingsService;

        public HouseDetectionSettingsWindow(SettingsService settingsService)
        {
            this.InitializeComponent();
            this._settingsService = settingsService;

            this.AutoRecordCheckBox.IsChecked = this._settingsService.Settings.AutoRecordHouses;
            // A null setting falls back to "Houses.csv"; the extension check ignores case, so
            // "Log.CSV" is shown as "Log".
            string filename = this._settingsService.Settings.HouseRecordFilename ?? "Houses.csv";
            if (filename.EndsWith(".csv", System.StringComparison.OrdinalIgnoreCase))
            {
                filename = filename.Substring(0, filename.Length - 4);
            }
            this.FilenameInput.Text = filename;
        }

        /// <summary>
        /// Event handler for when OK is clicked.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so only an explicit true enables recording.
            this._settingsService.Settings.AutoRecordHouses = this.AutoRecordCheckBox.IsChecked == true;

            string filename = this.FilenameInput.Text;
            if (string.IsNullOrWhiteSpace(filename))
            {
                filename = "Houses";
            }

            // "Houses" becomes "Houses.csv", while "data.CSV" is kept as typed.
            if (!filename.EndsWith(".csv", System.StringComparison.OrdinalIgnoreCase))
            {
                filename += ".csv";
            }

            this._settingsService.Settings.HouseRecordFilename = filename;
            this._settingsService.SaveSettings();

            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Event handler for when cancel is clicked.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
