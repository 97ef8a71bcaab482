/*
 * Wraps one marker category for data binding, reading name, marker count, label hiding and enabled
 * state straight from the model, so the view shows the model's values on each read. Toggling
 * visibility writes to both the model and the marker service. Label changes made elsewhere reach
 * the view only when RefreshHideLabels is called.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using UOAMClient.Models;
using UOAMClient.Services;

namespace UOAMClient
{
    /// <summary>
    /// ViewModel for a marker category in the UI.
    /// </summary>
    public class CategoryViewModel : INotifyPropertyChanged
    {
        private readonly MarkerCategory _category;
        private readonly MarkerService _service;

        public CategoryViewModel(MarkerCategory category, MarkerService service)
        {
            _category = category;
            _service = service;
        }

        public string Name => _category.Name;
        public int MarkerCount => _category.Markers.Count;
        
        // Expose HideLabels for data binding
        public bool HideLabels => _category.HideLabels;
        
        // Notify bindings that HideLabels changed
        public void RefreshHideLabels()
        {
            OnPropertyChanged(nameof(HideLabels));
        }

        public bool IsVisible
        {
            get => _category.IsEnabled;
            set
            {
                // Only a real change writes and notifies, so setting the same value twice neither
                // calls the service nor raises PropertyChanged.
                if (_category.IsEnabled != value)
                {
                    _category.IsEnabled = value;
                    _service.SetCategoryEnabled(_category.Name, value);
                    OnPropertyChanged(nameof(IsVisible));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
