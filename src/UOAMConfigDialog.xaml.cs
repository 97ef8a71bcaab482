/*
 * Lets the user enter host, port, password, player name and hue for a server connection, or ask to
 * disconnect when already connected. Saved values are loaded into the controls on open and written
 * back only after a successful connect. The chosen hue lives in ColorPickerWindow's static
 * GlobalSelectedHue, shared with the picker window. A 500 ms timer polls that hue and redraws the
 * swatch only when it changes. The caller reads DialogResult, then RequestDisconnect, and only
 * after a connect reads Settings.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UOAMClient.Services;
using UOAMClient.Models;

namespace UOAMClient
{
    public partial class UOAMConnectionDialog : Window
    {
        private readonly SettingsService _settingsService;
        private readonly string _logFilePath = AppLogPaths.Get("uoamclient.log");
        /// <summary>
        /// Last hue drawn in the swatch; comparing against it lets the polling timer skip redraws
        /// while the hue is unchanged.
        /// </summary>
        private ushort _lastDisplayedHue = 0;
        private bool _isCurrentlyConnected = false;
        
        /// <summary>
        /// Assigned only when Connect passes validation; after Cancel or a disconnect request it is
        /// never set.
        /// </summary>
        public UOAMServerSettings Settings { get; private set; } = null!;
        /// <summary>
        /// True only when the dialog was opened as connected and the button was pressed.
        /// DialogResult is also true then, so callers must check this before using Settings.
        /// </summary>
        public bool RequestDisconnect { get; private set; } = false;

        public UOAMConnectionDialog(SettingsService settingsService, bool isConnected = false)
        {
            InitializeComponent();
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
            _isCurrentlyConnected = isConnected;
            LoadSavedSettings();
            // The button's label and colours are set once here from the constructor argument;
            // nothing in the dialog changes the connected state later.
            UpdateConnectionButtonState();
            
            // Update preview every 500ms to reduce performance impact
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            // Picks up changes to the shared static hue that are made outside this dialog's own
            // button handler.
            timer.Tick += (s, e) => UpdateColorPreview();
            timer.Start();
            // Stops the timer with the window so its ticks no longer touch the closed dialog's
            // controls.
            Closed += (s, e) => timer.Stop();
        }

        private void UpdateConnectionButtonState()
        {
            if (_isCurrentlyConnected)
            {
                ConnectButton.Content = "Disconnect";
                ConnectButton.Background = new SolidColorBrush(Color.FromRgb(255, 60, 60)); // Red
                ConnectButton.Foreground = new SolidColorBrush(Colors.White);
            }
            else
            {
                ConnectButton.Content = "Connect";
                ConnectButton.Background = new SolidColorBrush(Color.FromRgb(0, 255, 0)); // Green
                ConnectButton.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        private void Log(string message)
        {
            try
            {
                var logMessage = $"[{DateTime.Now:HH:mm:ss.fff}] CONNECTION_DIALOG: {message}{Environment.NewLine}";
                // Any failure to write the log is swallowed, so logging can never break the
                // dialog.
                File.AppendAllText(_logFilePath, logMessage);
            }
            catch { }
        }

        private void LoadSavedSettings()
        {
            try
            {
                // Load from UO-AM dedicated settings
                HostTextBox.Text = _settingsService.Settings.UOAMLastHost;
                PortTextBox.Text = _settingsService.Settings.UOAMLastPort.ToString();
                PasswordBox.Password = _settingsService.Settings.UOAMLastPassword;
                PlayerNameTextBox.Text = _settingsService.Settings.UOAMLastPlayerName;
                
                // Load color from UO-AM dedicated settings
                var colorHex = _settingsService.Settings.UOAMLastPlayerColor;
                Log("Loading saved color from settings: " + colorHex);
                
                if (!string.IsNullOrEmpty(colorHex))
                {
                    // If it's a legacy hex color (starts with # or is 6 hex digits), just strip the # and parse any existing bytes
                    // otherwise default to Cyan (hue 59)
                    if (colorHex.StartsWith("#"))
                    {
                        Log("Stripping legacy '#' from color: " + colorHex);
                        colorHex = colorHex.Substring(1);
                        // With the '#' gone, up to four digits are kept as a hue, e.g. "#12"
                        // becomes hue 0x12, or 18. A six-digit colour such as "#00FF00" is
                        // replaced by "003B", which is hue 59.
                        if (colorHex.Length > 4)
                        {
                            Log("Legacy color was full hex, defaulting to Cyan hue 003B");
                            colorHex = "003B";
                        }
                    }

                    // Saved values are four hex digits, as written with "X4", so "003B" reads back
                    // as 59. Text that is not hex or overflows a ushort falls back to 59.
                    if (ushort.TryParse(colorHex, System.Globalization.NumberStyles.HexNumber, null, out ushort hue))
                    {
                        Log($"Parsed saved hue: {hue}");
                        ColorPickerWindow.GlobalSelectedHue = hue;
                    }
                    else
                    {
                        Log("Failed to parse saved color: " + colorHex + ", using default 003B (Cyan)");
                        ColorPickerWindow.GlobalSelectedHue = 59;
                    }
                }
                else
                {
                    Log("No saved color found, using default 003B (Cyan)");
                    ColorPickerWindow.GlobalSelectedHue = 59; // Cyan (003B)
                }
                
                Log($"Set GlobalSelectedHue to: {ColorPickerWindow.GlobalSelectedHue}");
                AutoReconnectCheckBox.IsChecked = _settingsService.Settings.UOAMAutoConnect;
                // Draws the swatch at once instead of waiting for the first timer tick.
                UpdateColorPreview();
            }
            catch (Exception ex)
            {
                // A failure part-way leaves the later controls at their designer defaults.
                Log("Error loading saved settings: " + ex.Message);
            }
        }

        private void SaveCurrentSettings()
        {
            try
            {
                // Save to UO-AM dedicated settings
                _settingsService.Settings.UOAMLastHost = HostTextBox.Text.Trim();
                // This can throw on bad text, but it runs only after ConnectButton_Click has
                // checked the port, and any error is logged, not shown.
                _settingsService.Settings.UOAMLastPort = int.Parse(PortTextBox.Text);
                _settingsService.Settings.UOAMLastPassword = PasswordBox.Password;
                _settingsService.Settings.UOAMLastPlayerName = PlayerNameTextBox.Text.Trim();
                // Stored as four uppercase hex digits, e.g. hue 59 as "003B", the form
                // LoadSavedSettings parses back.
                _settingsService.Settings.UOAMLastPlayerColor = ColorPickerWindow.GlobalSelectedHue.ToString("X4");
                _settingsService.Settings.UOAMAutoConnect = AutoReconnectCheckBox.IsChecked ?? false;
                _settingsService.SaveSettings();
            }
            catch (Exception ex)
            {
                Log("Error saving settings: " + ex.Message);
            }
        }

        private void ColorPickerButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var colorPicker = new ColorPickerWindow();
                colorPicker.Owner = this;
                WindowPositionPersistence.Attach(colorPicker, _settingsService);
                
                colorPicker.LoadColors(0, 300);
                
                // Redraws right away on OK rather than waiting up to 500 ms for the timer.
                if (colorPicker.ShowDialog() == true)
                {
                    UpdateColorPreview();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening color picker: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateColorPreview()
        {
            try
            {
                var hue = ColorPickerWindow.GlobalSelectedHue;
                
                // Only update if hue changed
                if (hue != _lastDisplayedHue)
                {
                    Log($"GlobalSelectedHue changed from {_lastDisplayedHue} to {hue}");
                    _lastDisplayedHue = hue;
                    
                    var color = GetColorFromHue(hue);
                    Log($"Converted color = R:{color.R} G:{color.G} B:{color.B}");
                    
                    ColorPreview.Fill = new SolidColorBrush(color);
                    HueNumberText.Text = $"Hue: {hue}";
                }
            }
            catch
            {
                // GetColorFromHue handles its own failures, so this covers errors while setting
                // the controls; the swatch then shows red and "Hue: 0".
                Log("Using fallback red color");
                // Fallback to red if there's an error
                ColorPreview.Fill = new SolidColorBrush(Colors.Red);
                HueNumberText.Text = "Hue: 0";
            }
        }

        private System.Windows.Media.Color GetColorFromHue(ushort hue)
        {
            try
            {
                Log($"GetColorFromHue called with hue {hue}");
                
                // Ensure HuesLoader is properly loaded
                if (HuesLoader.Instance.HuesCount == 0)
                {
                    Log("HuesLoader not loaded (HuesCount = 0), forcing load...");
                    // A hue count of zero is taken to mean nothing is loaded yet, so hue data is
                    // loaded on the first conversion that needs it.
                    HuesLoader.Instance.Load();
                    Log($"HuesLoader load completed, HuesCount = {HuesLoader.Instance.HuesCount}");
                }
                
                // First try to get the color from HuesLoader to match the color picker
                uint color32 = HuesLoader.Instance.GetColor(hue, 2);
                Log($"HuesLoader.GetColor returned {color32:X8}");
                
                // Takes red, green and blue from bits 16-23, 8-15 and 0-7 of the packed value and
                // drops the top byte, e.g. 0x00FF8040 gives R 255, G 128, B 64.
                byte r = (byte)((color32 >> 16) & 0xFF);
                byte g = (byte)((color32 >> 8) & 0xFF);
                byte b = (byte)(color32 & 0xFF);
                
                Log($"RGB components - R:{r} G:{g} B:{b}");
                
                return System.Windows.Media.Color.FromRgb(r, g, b);
            }
            catch
            {
                Log($"Exception in GetColorFromHue for hue {hue}");
                // Any failure, including during loading, yields red for the swatch.
                return System.Windows.Media.Colors.Red;
            }
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // In connected mode the button skips validation and saving, and closes with
                // DialogResult true and RequestDisconnect set.
                if (_isCurrentlyConnected)
                {
                    // This button is acting as disconnect
                    RequestDisconnect = true;
                    DialogResult = true;
                    Close();
                    return;
                }

                if (string.IsNullOrWhiteSpace(HostTextBox.Text))
                {
                    MessageBox.Show("Please enter a server host.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Rejects text that is not a whole number and values outside 1 to 65535.
                if (!int.TryParse(PortTextBox.Text, out int port) || port < 1 || port > 65535)
                {
                    MessageBox.Show("Please enter a valid port number (1-65535).", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(PlayerNameTextBox.Text))
                {
                    MessageBox.Show("Please enter a player name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The same four-digit hex form that SaveCurrentSettings stores, so the connection
                // and the saved settings agree.
                var color = ColorPickerWindow.GlobalSelectedHue.ToString("X4");

                Settings = new UOAMServerSettings
                {
                    Host = HostTextBox.Text.Trim(),
                    Port = port,
                    Password = PasswordBox.Password,
                    PlayerName = PlayerNameTextBox.Text.Trim(),
                    PlayerColor = color
                };

                // Settings are saved only here, after every check has passed, so a cancelled or
                // invalid dialog leaves the stored values unchanged.
                SaveCurrentSettings();
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void CopyPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty password copies nothing and leaves the label as it is.
                if (!string.IsNullOrEmpty(PasswordBox.Password))
                {
                    System.Windows.Clipboard.SetText(PasswordBox.Password);
                    CopyPasswordButton.Content = "Copied!";
                    
                    // Reset back to "Copy" after 1 second
                    var timer = new System.Windows.Threading.DispatcherTimer();
                    timer.Interval = TimeSpan.FromSeconds(1);
                    // The timer fires once, because its handler restores the label and then stops
                    // itself; each click starts its own short-lived timer.
                    timer.Tick += (s, args) =>
                    {
                        CopyPasswordButton.Content = "Copy";
                        timer.Stop();
                    };
                    timer.Start();
                }
            }
            catch (Exception ex)
            {
                Log("Error copying password: " + ex.Message);
            }
        }
    }
}
