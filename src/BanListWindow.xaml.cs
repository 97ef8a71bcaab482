/*
 * Shows the server's ban list and lets an owner lift a ban. The window subscribes to the client
 * service's ownership and ban-list events, requests the list at once, and marshals every update
 * onto the UI thread. It removes its handlers when it closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UOAMClient.Models;
using UOAMClient.Services;

namespace UOAMClient;

public partial class BanListWindow : Window
{
    private readonly UOAMClientService _uoamClient;
    private readonly System.Collections.ObjectModel.ObservableCollection<BannedPlayer> _bannedPlayers = new();

    public BanListWindow(UOAMClientService uoamClient)
    {
        InitializeComponent();
        _uoamClient = uoamClient;
        BanListView.ItemsSource = _bannedPlayers;

        if (_uoamClient.IsOwner)
        {
            LiftBanButton.Visibility = Visibility.Visible;
        }

        // Kept in a local variable so that Closed can unsubscribe the same delegate instance.
        // Handlers from the service may arrive off the UI thread, so they are marshalled with
        // BeginInvoke.
        System.EventHandler<bool> ownershipChanged = (_, isOwner) =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                LiftBanButton.Visibility = isOwner ? Visibility.Visible : Visibility.Collapsed;
            });
        };
        _uoamClient.OwnershipChanged += ownershipChanged;

        _uoamClient.BanListReceived += OnBanListReceived;
        _uoamClient.RequestBanList();

        // The client service outlives this window, so a closed window lets go of its events.
        Closed += (_, _) =>
        {
            _uoamClient.OwnershipChanged -= ownershipChanged;
            _uoamClient.BanListReceived -= OnBanListReceived;
        };
    }

    private void OnBanListReceived(object? sender, System.Collections.Generic.List<BannedPlayer> players)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Each received list replaces the whole view, so a removed ban disappears on the next
            // refresh. The entries are shown sorted by name.
            _bannedPlayers.Clear();
            foreach (var p in players.OrderBy(p => p.Name))
            {
                _bannedPlayers.Add(p);
            }
        });
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        _uoamClient.RequestBanList();
    }

    private void LiftBanButton_Click(object sender, RoutedEventArgs e)
    {
        if (BanListView.SelectedItem is BannedPlayer player)
        {
            if (MessageBox.Show($"Are you sure you want to lift the ban for {player.Name}?", "Lift Ban", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The row is removed locally right after sending, without waiting for the server.
                // Refresh reloads the server's actual list.
                _uoamClient.SendUnban(player.Name, player.Serial);
                _bannedPlayers.Remove(player);
            }
        }
    }

    /// <summary>
    /// Both forward to the handlers above, so all four entry points share one code path.
    /// </summary>
    private void Refresh_Click_1(object sender, RoutedEventArgs e) => Refresh_Click(sender, e);
    private void LiftBan_Click(object sender, RoutedEventArgs e) => LiftBanButton_Click(sender, e);
}
