/*
 * Shows chat as colored lines and sends typed messages. The window keeps a name-to-color cache,
 * fed by player add and update events and by messages that carry a hue. That cache supplies the
 * color whenever a message arrives with hue 0. Each step is traced to chat_debug.log, and failures
 * to write that log are ignored. Closing only hides the window, so one instance and its
 * subscriptions persist.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using UOAMClient.Services;

namespace UOAMClient;

public partial class ChatWindow : Window
{
    private readonly UOAMClientService _uoamClient;
    /// <summary>
    /// Keyed by sender name as it appears in messages, with names matched case-sensitively by
    /// default.
    /// </summary>
    private readonly Dictionary<string, Color> _playerColors = new();

    public ChatWindow(UOAMClientService uoamClient)
    {
        InitializeComponent();
        _uoamClient = uoamClient;
        
        ChatHistory.Document.Blocks.Clear();
        
        // These subscriptions are never removed. Because closing is cancelled, one window instance
        // receives every event for the life of the service.
        _uoamClient.SystemMessageReceived += (s, msg) => AppendChat("[System]", msg);
        _uoamClient.ChatMessageReceived += (s, sender, msg, hue) => {
            AppendChat(sender, msg, hue);
        };
        
        _uoamClient.PlayerAdded += (s, player) => {
            try { System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] PlayerAdded event: Name='{player.Name}', Color='{player.Color}'\n"); } catch { }
            UpdatePlayerColor(player.Name, player.Color);
        };
        _uoamClient.PlayerUpdated += (s, player) => {
            try { System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] PlayerUpdated event: Name='{player.Name}', Color='{player.Color}'\n"); } catch { }
            UpdatePlayerColor(player.Name, player.Color);
        };
        
        RefreshPlayerColors();
    }

    private void RefreshPlayerColors()
    {
        try
        {
            System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] RefreshPlayerColors: Getting current player list\n");
            var players = _uoamClient.Players;
            if (players != null)
            {
                foreach (var player in players.Values)
                {
                    System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] Found player: Name='{player.Name}', Color='{player.Color}'\n");
                    UpdatePlayerColor(player.Name, player.Color);
                }
            }
        }
        catch (Exception ex)
        {
            try { System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] RefreshPlayerColors error: {ex.Message}\n"); } catch { }
        }
    }

    public void AppendChat(string sender, string message)
    {
        AppendChat(sender, message, 0);
    }

    public void AppendChat(string sender, string message, ushort hue)
    {
        // Events may fire on other threads. BeginInvoke queues the work in order on the UI thread
        // without blocking the caller.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => AppendChatCore(sender, message, hue));
            return;
        }

        AppendChatCore(sender, message, hue);
    }

    private void AppendChatCore(string sender, string message, ushort hue)
    {
        try { System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] AppendChat: sender='{sender}', hue={hue}, message='{message}'\n"); } catch { }

        // The server's current color for a known sender refreshes the cache before a color is
        // chosen.
        if (!string.IsNullOrEmpty(sender) && _uoamClient.Players.TryGetValue(sender, out var playerFromServer))
        {
            try { System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] Server color for '{sender}': '{playerFromServer.Color}'\n"); } catch { }
            UpdatePlayerColor(sender, playerFromServer.Color);
        }
        
        // A non-zero hue wins; for example, hue 33 is looked up through the hues table. Hue 0 uses
        // the cached color for the sender, or white for an unknown or empty sender.
        Color playerColor = hue > 0 ? GetColorFromHue(hue) : GetPlayerColor(sender);
        try { System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] Color selection: hue>0={hue > 0}, playerColor=R:{playerColor.R} G:{playerColor.G} B:{playerColor.B}\n"); } catch { }
        
        // Caching the hue color means later hue-0 messages from the same sender keep it. This
        // includes "You" from SendMessage.
        if (!string.IsNullOrEmpty(sender) && hue > 0)
        {
            _playerColors[sender] = playerColor; 
        }

        string displayText = string.IsNullOrEmpty(sender) ? message : $"{sender}: {message}";

        var paragraph = new Paragraph
        {
            Margin = new Thickness(0)
        };
        paragraph.Inlines.Add(new Run(displayText) { Foreground = new SolidColorBrush(playerColor) });

        ChatHistory.Document.Blocks.Add(paragraph);
        ChatHistory.ScrollToEnd();
    }

    private void UpdatePlayerColor(string playerName, string colorHex)
    {
        try { System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] UpdatePlayerColor: playerName='{playerName}', colorHex='{colorHex}'\n"); } catch { }
        // A string of decimal digits within the ushort range is always treated as a hue, so "1153"
        // becomes hue 1153. Anything else goes to the hex path; for example, "F80" gives R 255, G
        // 136, B 0.
        if (ushort.TryParse(colorHex, out ushort hue))
        {
            _playerColors[playerName] = GetColorFromHue(hue);
            try { var converted = GetColorFromHue(hue); System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] Parsed as hue {hue}, color=R:{converted.R} G:{converted.G} B:{converted.B}\n"); } catch { }
        }
        else
        {
            _playerColors[playerName] = GetColorFromHex(colorHex);
            try { var converted = GetColorFromHex(colorHex); System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] Parsed as hex '{colorHex}', color=R:{converted.R} G:{converted.G} B:{converted.B}\n"); } catch { }
        }
    }

    private Color GetPlayerColor(string playerName)
    {
        if (_playerColors.TryGetValue(playerName, out var color))
        {
            return color;
        }
        return Colors.White;
    }

    private Color GetColorFromHue(ushort hue)
    {
        try
        {
            // The hue is shifted up by one before the lookup, so 33 is looked up as 34. The
            // channels are taken from the low 24 bits as 0xRRGGBB. Any exception from the loader
            // gives white.
            ushort adjustedHue = (ushort)(hue + 1);
            uint rgb = HuesLoader.Instance.GetColor(adjustedHue, 4); 
            try { System.IO.File.AppendAllText(AppLogPaths.Get("chat_debug.log"), $"[{DateTime.Now:HH:mm:ss.fff}] GetColorFromHue: original hue={hue}, adjusted hue={adjustedHue}, color=4 (index 31 brightest), rawColor=0x{rgb:X8}\n"); } catch { }
            byte r = (byte)((rgb >> 16) & 0xFF);
            byte g = (byte)((rgb >> 8) & 0xFF);
            byte b = (byte)(rgb & 0xFF);
            return Color.FromRgb(r, g, b);
        }
        catch 
        {
            return Colors.White;
        }
    }
    
    private Color GetColorFromHex(string hexColor)
    {
        try
        {
            // Only the first three characters are read, one hex digit per channel scaled to the full
            // range (F gives 255); shorter or non-hex input gives white.
            if (hexColor.Length >= 3)
            {
                int r = int.Parse(hexColor.Substring(0, 1), System.Globalization.NumberStyles.HexNumber);
                int g = int.Parse(hexColor.Substring(1, 1), System.Globalization.NumberStyles.HexNumber);
                int b = int.Parse(hexColor.Substring(2, 1), System.Globalization.NumberStyles.HexNumber);
                return Color.FromRgb((byte)(r * 17), (byte)(g * 17), (byte)(b * 17));
            }
        }
        catch { }
        return Colors.White;
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        SendMessage();
    }

    private void ChatInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            SendMessage();
        }
    }

    private void SendMessage()
    {
        var text = ChatInput.Text.Trim();
        if (!string.IsNullOrEmpty(text))
        {
            _uoamClient.SendChat(text, UOAMClient.ColorPickerWindow.GlobalSelectedHue);
            // The local echo uses the same global hue, so your own lines show the picker's color
            // and are cached under "You".
            AppendChat("You", text, UOAMClient.ColorPickerWindow.GlobalSelectedHue);
            ChatInput.Clear();
        }
    }
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Hide the window instead of closing it
        e.Cancel = true;
        this.Hide();
    }
}
