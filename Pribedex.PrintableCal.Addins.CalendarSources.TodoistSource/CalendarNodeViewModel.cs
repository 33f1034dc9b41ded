using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.CalendarSources.TodoistSource
{
    /// <summary>
    /// One tree node: a root (Projects, Labels or Filters) holding children in Calendars, or a
    /// project, label or filter that can be checked to add it as a calendar.
    /// </summary>
    public class CalendarNodeViewModel : ViewModelBase
    {
        private bool _isChecked;
        private bool _isExpanded = true;

        public ObservableCollection<CalendarNodeViewModel> Calendars { get; } =
            new ObservableCollection<CalendarNodeViewModel>();

        public CalendarNodeViewModel(CalendarType type, string name)
        {
            NodeType = type;
            Name = name;
        }

        public CalendarNodeViewModel(CalendarType type, string name, string id, IAppearance appearance) : this(type, name)
        {
            Id = id;
            Appearance = appearance;
        }

        /// <summary>
        /// The appearance the new calendar gets, from the project, label or filter colour; null on
        /// roots.
        /// </summary>
        public IAppearance Appearance { get; }

        /// <summary>
        /// The background as "#RRGGBB" for the swatch beside the name; null on roots.
        /// </summary>
        public string Color => Appearance == null ? null :
            "#" + Appearance.BackgroundColor.R.ToString("X2") + Appearance.BackgroundColor.G.ToString("X2") + Appearance.BackgroundColor.B.ToString("X2");

        public string Id { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set => Set(nameof(IsChecked), ref _isChecked, value);
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => Set(nameof(IsExpanded), ref _isExpanded, value);
        }

        public string Name { get; }
        public CalendarType NodeType { get; }
    }
}
