/*
 * Shows the players the client service knows, sorted by name, and lets the current owner transfer
 * ownership, kick or ban the selected one after confirmation. Change events from the service
 * become UI-thread work. Ownership changes re-read IsOwner to show or hide the admin panel, and
 * player changes schedule a full rebuild of the bound collection. Double-clicking a player raises
 * GoToPlayerRequested with that player's name and position.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using UOAMClient.Services;
using UOAMClient.Models;

namespace UOAMClient
{
    /// <summary>
    /// Interaction logic for PlayerListWindow.xaml
    /// </summary>
    public partial class PlayerListWindow : Window
    {
        private readonly UOAMClientService _uoamClient;
        private readonly ObservableCollection<UOAMPlayer> _players = new ObservableCollection<UOAMPlayer>();
        /// <summary>
        /// True while a rebuild is queued on the dispatcher, so a burst of change events produces a
        /// single rebuild.
        /// </summary>
        private bool _listUpdateScheduled;

        public event EventHandler<(string Name, double X, double Y)>? GoToPlayerRequested;

        public PlayerListWindow(UOAMClientService uoamClient)
        {
            InitializeComponent();
            _uoamClient = uoamClient;
            
            PlayerListView.ItemsSource = _players;
            UpdatePlayerList();
            
            UpdateAdminPanelVisibility();
            // The isOwner argument is not used; the handler re-reads IsOwner when it runs, so it
            // shows the state at that moment.
            EventHandler<bool> ownershipChanged = (_, isOwner) =>
            {
                // Ensure UI update is on Dispatcher
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateAdminPanelVisibility();
                }));
            };
            _uoamClient.OwnershipChanged += ownershipChanged;

            EventHandler playersListChanged = (_, _) =>
            {
                SchedulePlayerListUpdate();
            };
            _uoamClient.PlayersListChanged += playersListChanged;

            // The client service outlives this window, so a closed window lets go of its events.
            Closed += (_, _) =>
            {
                _uoamClient.OwnershipChanged -= ownershipChanged;
                _uoamClient.PlayersListChanged -= playersListChanged;
            };
        }

        private void UpdateAdminPanelVisibility()
        {
            AdminPanel.Visibility = _uoamClient.IsOwner ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SchedulePlayerListUpdate()
        {
            if (_listUpdateScheduled)
                return;

            _listUpdateScheduled = true;
            // Background priority runs the rebuild after pending input and rendering work. The
            // flag is cleared before rebuilding, so an event that arrives during the rebuild
            // queues another one.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _listUpdateScheduled = false;
                UpdatePlayerList();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Rebuilds the whole list on every change. The selected player is selected again by name,
        /// so the owner's buttons still act on them.
        /// </summary>
        private void UpdatePlayerList()
        {
            var selectedName = (PlayerListView.SelectedItem as UOAMPlayer)?.Name;
            _players.Clear();
            // Sorting by name for convenience
            var sorted = _uoamClient.Players.Values.OrderBy(p => p.Name);
            foreach (var p in sorted)
            {
                _players.Add(p);
            }
            // If the selected player is no longer listed, nothing is selected, so the admin
            // buttons do nothing until the user selects again.
            PlayerListView.SelectedItem = _players.FirstOrDefault(p => p.Name == selectedName);
        }

        private void SetOwner_Click(object sender, RoutedEventArgs e)
        {
            // With no selection the action is silently skipped; the request goes out only after
            // the user answers Yes, and carries both name and serial.
            if (!(PlayerListView.SelectedItem is UOAMPlayer player)) return;
            if (MessageBox.Show($"Are you sure you want to transfer ownership to {player.Name}?", "Transfer Ownership", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _uoamClient.SendTransferOwnership(player.Name, player.Serial);
            }
        }

        private void Kick_Click(object sender, RoutedEventArgs e)
        {
            if (!(PlayerListView.SelectedItem is UOAMPlayer player)) return;
            if (MessageBox.Show($"Are you sure you want to kick {player.Name}?", "Confirm Kick", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _uoamClient.SendKick(player.Name, player.Serial);
            }
        }

        private void Ban_Click(object sender, RoutedEventArgs e)
        {
            if (!(PlayerListView.SelectedItem is UOAMPlayer player)) return;
            if (MessageBox.Show($"Are you sure you want to BAN {player.Name}?", "Confirm Ban", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
            {
                _uoamClient.SendBan(player.Name, player.Serial);
            }
        }

        private void PlayerListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (PlayerListView.SelectedItem is UOAMPlayer player)
            {
                // Only the name and X and Y are passed; what happens with them is up to the
                // event's subscribers.
                GoToPlayerRequested?.Invoke(this, (player.Name, player.X, player.Y));
            }
        }
    }
}
