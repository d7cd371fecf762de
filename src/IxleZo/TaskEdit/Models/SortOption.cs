using IxleZo.ViewModels;
using ReactiveUI;

namespace IxleZo.TaskEdit.Models
{
    /// <summary>
    /// One way to sort a list: its title and the property path sorted by. The checked option is
    /// the one in use; the menu marks it.
    /// </summary>
    public class SortOption : ViewModelBase
    {
        private bool _isChecked;

        public SortOption(string header, string propertyPath, bool isChecked)
        {
            Header = header;
            PropertyPath = propertyPath;
            _isChecked = isChecked;
        }

        public string Header { get; }

        public string PropertyPath { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                this.RaiseAndSetIfChanged(ref _isChecked, value);
                this.RaisePropertyChanged(nameof(HeaderDisplay));
            }
        }

        /// <summary>The title as the sort menu shows it: the option in use carries a check mark.</summary>
        public string HeaderDisplay => IsChecked ? "✓ " + Header : Header;

        public override string ToString() => Header;
    }
}
