using System.Windows;

namespace UOAMClient;

/// <summary>
/// Lightweight input dialog for editing a filter string.
/// The entered text is available through <see cref="FilterText"/>
/// when the user clicks OK.
/// </summary>
public partial class FilterDialog : Window
{
    public string FilterText
    {
        get => FilterTextBox.Text;
        // Null becomes empty, so FilterText never returns null.
        set => FilterTextBox.Text = value ?? string.Empty;
    }

    public FilterDialog(string initialFilter)
    {
        InitializeComponent();
        FilterText = initialFilter;
        FilterTextBox.Focus();
        // Selecting the old filter means typing replaces it.
        FilterTextBox.SelectAll();
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
