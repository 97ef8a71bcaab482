namespace UOAMClient
{
    using System.Collections.Generic;
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for GoToLocationDialog.xaml.
    /// Provides a dialog for entering coordinates to jump to a specific map location.
    /// </summary>
    public partial class GoToLocationDialog : Window
    {
        /// <summary>
        /// Gets the X coordinate entered by the user.
        /// </summary>
        public int X { get; private set; }

        /// <summary>
        /// Gets the Y coordinate entered by the user.
        /// </summary>
        public int Y { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GoToLocationDialog"/> class.
        /// Sets up the dialog layout and focuses the X coordinate input field for immediate user input.
        /// </summary>
        public GoToLocationDialog()
        {
            this.InitializeComponent();

            // Focus waits for Loaded so the text box belongs to a shown window when it takes
            // focus.
            Loaded += (_, _) =>
            {
                XTextBox.Focus();
                XTextBox.SelectAll();
            };
        }

        /// <summary>
        /// Handles the OK button click event.
        /// Validates numeric coordinates, falls back to lat/long conversion, then
        /// to a location name (case-insensitive). Sets <see cref="X"/> and
        /// <see cref="Y"/> and closes the dialog on success; shows a warning when all formats fail.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Formats are tried in order: X/Y, then latitude/longitude, then a name. Numbers win
            // whenever both X and Y parse. If either box is empty, the next format is tried.
            if (int.TryParse(XTextBox.Text, out int xCoord) && int.TryParse(YTextBox.Text, out int yCoord))
            {
                X = xCoord;
                Y = yCoord;
                DialogResult = true;
            }
            else if (this.TryParseLatLong(out int latLongX, out int latLongY))
            {
                X = latLongX;
                Y = latLongY;
                DialogResult = true;
            }
            else if (!string.IsNullOrEmpty(this.LocationTextBox.Text) &&
                     this.LocationTextBox.Text != "Enter location name here..." &&
                     this.TryParseLocation(this.LocationTextBox.Text, out int locationX, out int locationY))
            {
                X = locationX;
                Y = locationY;
                DialogResult = true;
            }
            else
            {
                // The dialog stays open so the user can correct the input.
                MessageBox.Show("Invalid coordinates, latitude/longitude, or location name. Please enter valid values.", "UOAM", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Handles the Cancel button click event by closing the dialog with a false result.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Attempts to parse lat/long inputs from text boxes and direction combo boxes, converting to map coordinates.
        /// </summary>
        /// <param name="x">The parsed X coordinate if successful, otherwise 0.</param>
        /// <param name="y">The parsed Y coordinate if successful, otherwise 0.</param>
        /// <returns>Returns true if parsing and conversion succeed, false otherwise.</returns>
        private bool TryParseLatLong(out int x, out int y)
        {
            x = 0;
            y = 0;
            try
            {
                if (int.TryParse(this.LatDegreesTextBox.Text, out int latDeg) &&
                    int.TryParse(this.LatMinutesTextBox.Text, out int latMin) &&
                    int.TryParse(this.LonDegreesTextBox.Text, out int lonDeg) &&
                    int.TryParse(this.LonMinutesTextBox.Text, out int lonMin))
                {
                    if (this.LatDirectionComboBox.SelectedItem is ComboBoxItem latDirItem &&
                        this.LonDirectionComboBox.SelectedItem is ComboBoxItem lonDirItem)
                    {
                        // These compare against the combo box item contents "N"/"S" and "E"/"W".
                        // Renaming the items in XAML changes the sign handling.
                        string latDir = latDirItem.Content!.ToString() ?? "";
                        string lonDir = lonDirItem.Content!.ToString() ?? "";
                        if (latDeg >= 0 && latDeg <= 180 && latMin >= 0 && latMin < 60 &&
                            lonDeg >= 0 && lonDeg <= 180 && lonMin >= 0 && lonMin < 60)
                        {
                            // Minutes become fractions of a degree, so 30' adds 0.5.
                            double latitude = latDeg + (latMin / 60.0);
                            double longitude = lonDeg + (lonMin / 60.0);
                            // 0°0' maps to (1323, 1624), the same point as the "britain" entry.
                            // East and south increase x and y. Example: 10°30' E, 10°30' N gives x
                            // = 1323 + 149.33 → 1472 and y = 1624 − 119.47 → 1504. The cast
                            // truncates toward zero.
                            x = (int)(1323 + ((lonDir == "W" ? -longitude : longitude) * 14.222222222222221));
                            y = (int)(1624 + ((latDir == "S" ? latitude : -latitude) * 11.377777777777778));
                            // x and y are already assigned when this returns false. Callers only
                            // use them on true.
                            return x > 0 && y > 0 && x < 8000 && y < 5000;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Attempts to parse a location name into map coordinates.
        /// </summary>
        /// <param name="locationName">The name of the location to parse.</param>
        /// <param name="x">The parsed X coordinate if successful, otherwise 0.</param>
        /// <param name="y">The parsed Y coordinate if successful, otherwise 0.</param>
        /// <returns>Returns true if the location name matches a known location, false otherwise.</returns>
        private bool TryParseLocation(string locationName, out int x, out int y)
        {
            x = 0;
            y = 0;
            // Lookup ignores case but needs the exact name, spaces and apostrophe included. "brit"
            // is an alias with the same point as "britain".
            var locations = new Dictionary<string, (int x, int y)>(StringComparer.OrdinalIgnoreCase)
            {
                { "britain", (1323, 1624) },
                { "brit", (1323, 1624) },
                { "trinsic", (1772, 2042) },
                { "moonglow", (4467, 1085) },
                { "minoc", (2501, 3921) },
                { "yew", (771, 752) },
                { "skara brae", (759, 2268) },
                { "jhelom", (3787, 234) },
                { "magincia", (3734, 2162) },
                { "buccaneer's den", (2711, 2192) },
                { "delucia", (5270, 3995) },
                { "papua", (5676, 3143) },
                { "vesper", (2901, 811) },
                { "cove", (2233, 1199) },
            };
            if (locations.TryGetValue(locationName, out var location) &&
                location.x > 0 &&
                location.y > 0)
            {
                x = location.x;
                y = location.y;
                return true;
            }
            return false;
        }
    }
}
