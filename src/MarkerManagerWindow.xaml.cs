using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using UOAMClient.Services;

namespace UOAMClient
{
    /// <summary>
    /// Markers > Marker List: the categories with their visible and hide-labels switches, and the
    /// markers found by the search box, with go to, edit and delete. MainWindow creates it once,
    /// so closing only hides it.
    /// </summary>
    public partial class MarkerManagerWindow : Window
    {
        private readonly MarkerService _markerService;
        private bool _refreshPending;

        /// <summary>
        /// Asks the main window to centre the map on a marker.
        /// </summary>
        public event EventHandler<(int X, int Y)>? GoToMarkerRequested;

        public MarkerManagerWindow(MarkerService markerService)
        {
            InitializeComponent();
            _markerService = markerService;
            // Any change to the markers, from here or elsewhere, refreshes both lists.
            _markerService.CategoryAdded += (_, _) => ScheduleRefresh();
            _markerService.CategoryUpdated += (_, _) => ScheduleRefresh();
            RefreshCategories();
            RefreshMarkers();
        }

        /// <summary>
        /// Clears the search and selects the marker, e.g. for "Edit Marker" on the map.
        /// </summary>
        public void SelectMarker(Models.MapMarker marker)
        {
            SearchBox.Text = string.Empty;
            RefreshMarkers();
            var item = MarkerList.Items.OfType<MarkerViewModel>().FirstOrDefault(vm => vm.Marker == marker);
            if (item == null)
                return;
            MarkerList.SelectedItem = item;
            MarkerList.ScrollIntoView(item);
        }

        /// <summary>
        /// Posted, so a category switch finishes its own binding before the lists are rebuilt.
        /// </summary>
        private void ScheduleRefresh()
        {
            if (_refreshPending)
                return;
            _refreshPending = true;
            Dispatcher.BeginInvoke(() =>
            {
                _refreshPending = false;
                RefreshCategories();
                RefreshMarkers();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void RefreshCategories()
        {
            CategoryList.ItemsSource = _markerService.GetCategories()
                .Select(category => new CategoryViewModel(category, _markerService)).ToList();
        }

        /// <summary>
        /// Rebuilds the marker list from every category, keeping the selected marker selected.
        /// </summary>
        private void RefreshMarkers()
        {
            var selected = (MarkerList.SelectedItem as MarkerViewModel)?.Marker;
            var query = SearchBox.Text;
            var items = _markerService.GetCategories()
                .SelectMany(category => category.Markers
                    .Where(marker => MarkerSearchMatcher.Matches(marker, query))
                    .Select(marker => new MarkerViewModel(marker, category.Name, category.FileName)))
                .ToList();
            MarkerList.ItemsSource = items;
            MarkerList.SelectedItem = items.FirstOrDefault(vm => vm.Marker == selected);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshMarkers();

        private void HideLabels_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox { DataContext: CategoryViewModel category } box)
            {
                _markerService.SetCategoryHideLabels(category.Name, box.IsChecked == true);
                category.RefreshHideLabels();
            }
        }

        private void GoTo_Click(object sender, RoutedEventArgs e)
        {
            if (MarkerList.SelectedItem is MarkerViewModel item)
                GoToMarkerRequested?.Invoke(this, (item.Marker.X, item.Marker.Y));
        }

        private void MarkerList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => GoTo_Click(sender, e);

        /// <summary>
        /// The edit window saves the category chosen in it; a marker given another category moves
        /// there, otherwise its own category is saved.
        /// </summary>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (MarkerList.SelectedItem is not MarkerViewModel item)
                return;

            var editWindow = new MarkerEditWindow(_markerService) { Owner = this, Topmost = Topmost };
            editWindow.EditMarker(item.Marker);
            if (editWindow.ShowDialog() != true)
                return;

            if (editWindow.CategoryInput.SelectedItem is not string chosen
                || !_markerService.MoveMarker(item.Marker, item.CategoryName, chosen))
            {
                _markerService.SaveCategory(item.CategoryName);
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (MarkerList.SelectedItem is not MarkerViewModel item)
                return;
            if (MessageBox.Show(this, $"Delete marker '{item.Name}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                _markerService.RemoveMarker(item.Marker);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(CancelEventArgs e)
        {
            // Hidden rather than closed, so MainWindow can show it again.
            e.Cancel = true;
            Hide();
        }
    }
}
