/*
 * Lets the user pick a running client to track. It lists what ClientDetectionService detects, with
 * Refresh to detect again. OK stores the choice in SelectedClient and closes with a true result;
 * Cancel closes with false.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UOAMClient.Services;

namespace UOAMClient;

public partial class ClientSelectionDialog : Window
{
    private readonly ClientDetectionService _clientDetectionService;

    public UOClientInfo? SelectedClient { get; private set; }

    public ClientSelectionDialog()
    {
        InitializeComponent();
        _clientDetectionService = new ClientDetectionService();
        LoadClients();
    }

    private void LoadClients()
    {
        try
        {
            var clients = _clientDetectionService.DetectUOClients();
            ClientsListBox.ItemsSource = clients;
            
            // The first client is preselected. When none is found, the dialog stays open so the
            // user can start a client and press Refresh.
            if (clients.Any())
            {
                ClientsListBox.SelectedIndex = 0;
            }
            else
            {
                MessageBox.Show("No UO clients (Razor or ClassicUO) found running. Please start a client and try again.", 
                              "No Clients Found", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error detecting UO clients: {ex.Message}", 
                          "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        LoadClients();
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        if (ClientsListBox.SelectedItem is UOClientInfo selectedClient)
        {
            SelectedClient = selectedClient;
            // Setting DialogResult closes a window shown with ShowDialog. SelectedClient stays
            // null unless this path runs.
            DialogResult = true;
        }
        else
        {
            MessageBox.Show("Please select a client to track.", 
                          "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
