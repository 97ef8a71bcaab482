using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using UOAMClient.Models;

namespace UOAMClient.Services
{
    /// <summary>
    /// Service responsible for rendering player indicators and names on the map
    /// </summary>
    public class PlayerOverlayService
    {
        private readonly Canvas _canvas;
        /// <summary>
        /// Keyed by player ID. Each value is a Canvas whose Children[0] is the square dot and
        /// Children[1] is the name label. The update methods find them by that index, so the add
        /// order in CreatePlayerElement must not change.
        /// </summary>
        private readonly Dictionary<string, UIElement> _playerElements = new();
        private bool _showPlayers = true;
        private bool _showPlayerNames = true;

        /// <summary>
        /// Local client's in-game character name (used for uomap query and local player marker).
        /// </summary>
        public string LocalPlayerName { get; set; }

        /// <summary>
        /// Base font size for player names at scale 1.0.
        /// </summary>
        public const double BaseNameFontSize = 10;

        public const double MinNameScale = 0.75;
        public const double MaxNameScale = 2.0;

        private double _nameScale = 1.0;

        private double NameFontSize => BaseNameFontSize * _nameScale;
        /// <summary>
        /// The label sits 4 px plus one font height above the dot's top edge. At scale 1.5 the font
        /// is 15, so the label top is screen Y − 3 − 19 = Y − 22.
        /// </summary>
        private double NameOffsetAboveDot => 4 + NameFontSize;

        public PlayerOverlayService(Canvas canvas)
        {
            _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        }

        /// <summary>
        /// Gets or sets whether player indicators are visible
        /// </summary>
        public bool ShowPlayers
        {
            get => _showPlayers;
            // Only toggles existing elements. UpdatePlayers removes them all while this is false
            // and recreates them once it is true again.
            set
            {
                _showPlayers = value;
                UpdatePlayerVisibility();
            }
        }

        /// <summary>
        /// Gets or sets whether player names are visible
        /// </summary>
        public bool ShowPlayerNames
        {
            get => _showPlayerNames;
            set
            {
                _showPlayerNames = value;
                UpdatePlayerNamesVisibility();
            }
        }

        /// <summary>
        /// Scales player name labels (and markers layout) above point markers.
        /// </summary>
        public double NameScale
        {
            get => _nameScale;
            set
            {
                // Clamped to 0.75 to 2.0, e.g. 3 becomes 2.0 (font 20). A change under 0.001 is
                // ignored to avoid relaying out every label.
                var clamped = Math.Clamp(value, MinNameScale, MaxNameScale);
                if (Math.Abs(_nameScale - clamped) < 0.001)
                    return;
                _nameScale = clamped;
                ApplyNameScaleToAllElements();
            }
        }

        /// <summary>
        /// Updates all player indicators on the map
        /// </summary>
        /// <param name="players">Dictionary of UOAMPlayer objects keyed by player ID</param>
        /// <param name="mapCenter">Current map center coordinates</param>
        /// <param name="zoom">Current zoom level</param>
        /// <param name="isTilted">Whether the tilted view is active</param>
        /// <param name="canvasWidth">Canvas width</param>
        /// <param name="canvasHeight">Canvas height</param>
        public void UpdatePlayers(IReadOnlyDictionary<string, UOAMPlayer> players, Point mapCenter, double zoom,
            bool isTilted, double canvasWidth, double canvasHeight)
        {
            // A null dictionary or hidden players clears everything, so elements are rebuilt from
            // scratch on the next visible update.
            if (!_showPlayers || players == null)
            {
                ClearAllPlayers();
                return;
            }

            // Remove players that are no longer present
            var playersToRemove = _playerElements.Keys.Except(players.Keys).ToList();
            foreach (var playerId in playersToRemove)
            {
                RemovePlayerElement(playerId);
            }

            // Add or update players
            foreach (var kvp in players)
            {
                UpdatePlayerElement(kvp.Key, kvp.Value, mapCenter, zoom, isTilted, canvasWidth, canvasHeight);
            }
        }

        /// <summary>
        /// Clears all player elements from the map
        /// </summary>
        public void ClearAllPlayers()
        {
            foreach (var element in _playerElements.Values)
            {
                _canvas.Children.Remove(element);
            }

            _playerElements.Clear();
        }

        private void UpdatePlayerElement(string playerId, UOAMPlayer player, Point mapCenter, double zoom,
            bool isTilted, double canvasWidth, double canvasHeight)
        {
            // Convert world coordinates to screen coordinates using the shared CoordinateConverter
            var screenPos = CoordinateConverter.WorldToScreen(new Point(player.X, player.Y), mapCenter, zoom,
                isTilted, canvasWidth, canvasHeight);

            // New players get a fresh element. Existing ones are moved and recoloured in place
            // rather than recreated.
            if (!_playerElements.TryGetValue(playerId, out var element))
            {
                // Create new player element
                element = CreatePlayerElement(player, screenPos);
                _playerElements[playerId] = element;
                _canvas.Children.Add(element);
            }
            else
            {
                // Update existing element position
                UpdatePlayerElementPosition(element, screenPos, player);
            }

            // Update visibility based on zoom
            UpdatePlayerElementVisibility(element, zoom);
        }

        private UIElement CreatePlayerElement(UOAMPlayer player, Point screenPos)
        {
            var container = new Canvas
            {
                Tag = player.Name
            };

            // Create the main square indicator
            var dot = new Rectangle
            {
                Width = 6,
                Height = 6,
                Fill = new SolidColorBrush(ParseColor(player.Color)),
                Stroke = Brushes.Black,
                StrokeThickness = 1
            };

            Canvas.SetLeft(dot, screenPos.X - 3); // Center the dot (width/2)
            Canvas.SetTop(dot, screenPos.Y - 3); // Center the dot (height/2)
            container.Children.Add(dot);

            // Create the name label
            var nameLabel = new TextBlock
            {
                Text = player.Name,
                FontSize = NameFontSize,
                Foreground = new SolidColorBrush(ParseColor(player.Color)),
                FontFamily = new FontFamily("Arial"),
                FontWeight = FontWeights.Bold,
                Visibility = _showPlayerNames ? Visibility.Visible : Visibility.Collapsed
            };

            // Measure the text size and center it
            nameLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // DesiredSize is filled by the unbounded Measure above, before any layout pass, and
            // the horizontal centring relies on it.
            Canvas.SetLeft(nameLabel, screenPos.X - nameLabel.DesiredSize.Width / 2);
            Canvas.SetTop(nameLabel, screenPos.Y - 3 - NameOffsetAboveDot);
            container.Children.Add(nameLabel);

            return container;
        }


        private void UpdatePlayerElementPosition(UIElement element, Point screenPos, UOAMPlayer player)
        {
            if (element is Canvas container)
            {
                // Update dot position
                if (container.Children.Count > 0)
                {
                    if (container.Children[0] is Rectangle dot)
                    {
                        Canvas.SetLeft(dot, screenPos.X - 3); // Center the dot
                        Canvas.SetTop(dot, screenPos.Y - 3); // Center the dot
                        
                        // Update dot color in case player changed color
                        var playerColor = ParseColor(player.Color);
                        dot.Fill = new SolidColorBrush(playerColor);
                    }
                }

                // Update name label position and color
                if (container.Children.Count > 1)
                {
                    if (container.Children[1] is TextBlock nameLabel)
                    {
                        nameLabel.FontSize = NameFontSize;
                        // Measured again after the font size change, so the centring uses the new
                        // text width.
                        nameLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        Canvas.SetLeft(nameLabel, screenPos.X - nameLabel.DesiredSize.Width / 2);
                        Canvas.SetTop(nameLabel, screenPos.Y - 3 - NameOffsetAboveDot);
                        
                        // Update name color to match player color
                        var playerColor = ParseColor(player.Color);
                        nameLabel.Foreground = new SolidColorBrush(playerColor);
                    }
                }
            }
        }

        private void UpdatePlayerElementVisibility(UIElement element, double zoom)
        {
            if (element is Canvas container)
            {
                // All players are always visible (no zoom restrictions for now)
                var isVisible = _showPlayerNames;

                if (container.Children.Count > 1)
                {
                    if (container.Children[1] is TextBlock nameLabel)
                    {
                        nameLabel.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }

        private void RemovePlayerElement(string playerId)
        {
            if (_playerElements.TryGetValue(playerId, out var element))
            {
                _canvas.Children.Remove(element);
                _playerElements.Remove(playerId);
            }
        }

        private void UpdatePlayerVisibility()
        {
            foreach (var element in _playerElements.Values)
            {
                element.Visibility = _showPlayers ? Visibility.Visible : Visibility.Collapsed;
            }
        }


        /// <summary>
        /// The screen position is not stored, so it is recovered from the dot's left and top plus
        /// half its size. The label top then matches CreatePlayerElement: centre Y − 3 −
        /// NameOffsetAboveDot.
        /// </summary>
        private void ApplyNameScaleToAllElements()
        {
            foreach (var element in _playerElements.Values)
            {
                // Elements without the dot-then-label layout are skipped.
                if (element is not Canvas container || container.Children.Count < 2)
                    continue;

                if (container.Children[1] is not TextBlock nameLabel)
                    continue;

                nameLabel.FontSize = NameFontSize;
                nameLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                if (container.Children[0] is Rectangle dot)
                {
                    var centerX = Canvas.GetLeft(dot) + dot.Width / 2;
                    var centerY = Canvas.GetTop(dot) + dot.Height / 2;
                    Canvas.SetLeft(nameLabel, centerX - nameLabel.DesiredSize.Width / 2);
                    Canvas.SetTop(nameLabel, centerY - dot.Height / 2 - NameOffsetAboveDot);
                }
            }
        }

        private void UpdatePlayerNamesVisibility()
        {
            foreach (var element in _playerElements.Values)
            {
                if (element is Canvas container && container.Children.Count > 1)
                {
                    if (container.Children[1] is TextBlock nameLabel)
                    {
                        nameLabel.Visibility = _showPlayerNames ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Parses player color string into a WPF Color, supporting hex color formats and hue values
        /// </summary>
        /// <param name="colorValue">Color string (e.g., "#FF0000" or hex hue value like "1223")</param>
        /// <returns>WPF Color object</returns>
        private Color ParseColor(string colorValue)
        {
            try
            {
                if (string.IsNullOrEmpty(colorValue))
                    return Colors.White;

                var color = colorValue;
                if (color.StartsWith("#"))
                {
                    color = color.Substring(1);
                    if (color.Length == 6)
                    {
                        var r = Convert.ToByte(color.Substring(0, 2), 16);
                        var g = Convert.ToByte(color.Substring(2, 2), 16);
                        var b = Convert.ToByte(color.Substring(4, 2), 16);
                        return Color.FromRgb(r, g, b);
                    }
                }

                // With HexNumber into a ushort, values above FFFF or non-hex text fail here and
                // fall through to Gray.
                if (ushort.TryParse(color, NumberStyles.HexNumber, null, out var huesValue))
                {
                    if (HuesLoader.Instance.HuesCount > 0)
                    {
                        var rgbValue = HuesLoader.Instance.GetColor(huesValue, 2);
                        // Unpacked as 0xRRGGBB: bits 16 to 23 are red, 8 to 15 green and 0 to 7
                        // blue.
                        var r = (byte)((rgbValue >> 16) & 0xFF);
                        var g = (byte)((rgbValue >> 8) & 0xFF);
                        var b = (byte)(rgbValue & 0xFF);

                        return Color.FromRgb(r, g, b);
                    }
                    else
                    {
                        return Colors.Cyan;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] PlayerOverlayService.ParseColor: {ex.Message} for input '{colorValue}'");
            }

            return Colors.Gray; // Default color if parsing fails
        }
    }
}
