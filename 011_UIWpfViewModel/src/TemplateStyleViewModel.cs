/*
 * Groups template file view models under one name and icon, keeping their list ordered by title
 * and tracking through a collection-changed handler whether it is empty. Expanding the group
 * selects its first template. CreateFavorites builds the group that TemplateFileViewModel's
 * favorites commands add clones to and remove from.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using UI.Wpf.Properties;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class TemplateStyleViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts true to match the empty list, since no collection event fires until the first
        /// change.
        /// </summary>
        private bool _isEmpty = true;
        private bool _isExpanded;
        private bool _isFiltered;
        private bool _isSelected;

        public ObservableCollection<TemplateFileViewModel> TemplateFiles { get; } = new ObservableCollection<TemplateFileViewModel>();

        public TemplateStyleViewModel(string name, ITemplate template)
        {
            Icon = template?.Icon;
            Name = name;
            TemplateFiles.CollectionChanged += TemplateFiles_CollectionChanged;
        }

        public Image Icon { get; private set; }

        public bool IsEmpty
        {
            get
            {
                return _isEmpty;
            }
            set
            {
                if (_isEmpty != value)
                {
                    _isEmpty = value;
                    RaisePropertyChanged(nameof(IsEmpty));
                }
            }
        }
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    RaisePropertyChanged(nameof(IsExpanded));
                    // Only on becoming expanded; selecting the first template raises its
                    // SelectedChanged.
                    if (_isExpanded)
                    {
                        var firstTemplate = TemplateFiles.FirstOrDefault();
                        if (firstTemplate != null)
                        {
                            firstTemplate.IsSelected = true;
                        }
                    }
                }
            }
        }

        public bool IsFiltered
        {
            get
            {
                return _isFiltered;
            }
            set
            {
                if (_isFiltered != value)
                {
                    _isFiltered = value;
                    RaisePropertyChanged(nameof(IsFiltered));
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged(nameof(IsSelected));
                }
            }
        }

        public string Name { get; }

        public static TemplateStyleViewModel CreateFavorites()
        {
            // A null template leaves Icon null in the constructor; the initializer then sets the
            // favorites icon.
            return new TemplateStyleViewModel("Favorites", null)
            {
                Icon = Resources.favorites
            };
        }

        public override void Cleanup()
        {
            // After this, IsEmpty no longer follows the list.
            TemplateFiles.CollectionChanged -= TemplateFiles_CollectionChanged;
        }

        public void InsertTemplate(TemplateFileViewModel template)
        {
            var inserted = false;

            // A title match is replaced in place: the new one is inserted at the old one's index,
            // pushing it one later, and the old one is then removed.
            var equal = TemplateFiles.FirstOrDefault(
                x => x.Title == template.Title);

            if (equal != null)
            {
                TemplateFiles.Insert(TemplateFiles.IndexOf(equal), template);
                TemplateFiles.Remove(equal);
                return;
            }

            foreach (var viewModel in TemplateFiles)
            {
                // Inserts before the first title that sorts later by ordinal comparison, keeping
                // an ordered list ordered; e.g. titles A and C with B goes to index 1, and ordinal
                // order puts Zeta before alpha.
                if (string.Compare(viewModel.Title, template.Title, StringComparison.Ordinal) > 0)
                {
                    TemplateFiles.Insert(TemplateFiles.IndexOf(viewModel), template);
                    inserted = true;
                    // Breaking right after the insert stops the loop before the changed collection
                    // is enumerated further.
                    break;
                }
            }

            if (!inserted)
            {
                TemplateFiles.Add(template);
            }
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void TemplateFiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            IsEmpty = TemplateFiles.Count == 0;
        }
    }
}
