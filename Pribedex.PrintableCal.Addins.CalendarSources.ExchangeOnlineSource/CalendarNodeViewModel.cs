/*
 * A node in the source tree. Roots are built from a type and a name only. Plans and To Do lists
 * also carry an id, and group calendars carry a group id as well. Only IsChecked and IsExpanded
 * raise change notifications; the other members are fixed at construction or set in an object
 * initializer.
 */
using GalaSoft.MvvmLight;
using Microsoft.Graph.Models;
using Telerik.Windows.Data;

namespace Pribedex.PrintableCal.Addins.CalendarSources.ExchangeOnlineSource
{
    public class CalendarNodeViewModel : ViewModelBase
    {
        private bool _isChecked;
        /// <summary>
        /// Starts true, so each root shows its children when the tree first appears.
        /// </summary>
        private bool _isExpanded = true;

        public RadObservableCollection<CalendarNodeViewModel> Calendars { get; } =
            new RadObservableCollection<CalendarNodeViewModel>();

        public CalendarNodeViewModel(CalendarType type, string name)
        {
            NodeType = type;
            Name = name;
        }

        public CalendarNodeViewModel(CalendarType type, string name, string id) : this(type, name)
        {
            Id = id;
        }

        public CalendarNodeViewModel(CalendarType type, string name, string id, string groupId) : this(type, name, id)
        {
            GroupId = groupId;
        }

        /// <summary>
        /// Set only for group calendars; it stays null for plans, To Do lists and roots.
        /// </summary>
        public CalendarColor? Color { get; set; }
        /// <summary>
        /// Null on every node except calendars inside a calendar group.
        /// </summary>
        public string GroupId { get; }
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

        public string MailboxName { get; set; }
        public string Name { get; }
        public CalendarType NodeType { get; }
    }
}
