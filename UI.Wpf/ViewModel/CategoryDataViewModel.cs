/*
 * Wraps one category for display and editing: its name, appearance, check and selection state,
 * plus delete and rename commands. Each instance keeps a reference to the list that contains it
 * and edits that list directly. Renaming removes the item and reinserts it in ordinal order, and
 * deleting removes it. When edit mode ends, whether set directly or through deselection, the name
 * is made unique within the list and the whole list is written to ProgramSettings. One constructor
 * takes stored CategoryData and the other an ICategory.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class CategoryDataViewModel : BaseViewModel
    {
        /// <summary>
        /// The list this item sits in, normally CategoriesViewModel.All. Renaming, deleting, the
        /// uniqueness check and saving all work on this list.
        /// </summary>
        private readonly ObservableCollection<CategoryDataViewModel> _parentCollection;
        private AppearanceViewModel _appearance;
        private ICommand _deleteCommand;
        /// <summary>
        /// Items start checked, so a new category is included in the output until unchecked.
        /// </summary>
        private bool _isChecked = true;
        private bool _isNameInEditMode;
        private bool _isSelected;
        private string _name;
        private ICommand _renameCommand;

        public CategoryDataViewModel(
            ObservableCollection<CategoryDataViewModel> parentCollection,
            CategoryData category)
        {
            _parentCollection = parentCollection;

            _name = category.Name;
            // Stored CategoryData holds appearance as data, which DataUtils converts before
            // wrapping. The ICategory constructor wraps its Appearance as given.
            _appearance = new AppearanceViewModel(DataUtils.ConvertToAppearance(category.Appearance));
        }

        public CategoryDataViewModel(
            ObservableCollection<CategoryDataViewModel> parentCollection,
            ICategory category)
        {
            _parentCollection = parentCollection;

            _name = category.Name;
            _appearance = new AppearanceViewModel(category.Appearance);
        }

        public AppearanceViewModel Appearance
        {
            get => _appearance;
            set
            {
                if (_appearance != value)
                {
                    _appearance = value;
                    RaisePropertyChanged(nameof(Appearance));
                }
            }
        }

        public ICommand DeleteCommand
        {
            get
            {
                // Asks for confirmation in a Windows Forms OK/Cancel box. Only OK removes the
                // item, which raises the parent's CollectionChanged, and then saves the remaining
                // list.
                return _deleteCommand ?? (_deleteCommand = new RelayCommand(() =>
                {
                    var msg = "The category '" + Name + "' will be deleted. Click OK to continue.";
                    if (System.Windows.Forms.MessageBox.Show(msg, "Delete Category?", System.Windows.Forms.MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.OK)
                    {
                        _parentCollection.Remove(this);
                        SaveCategories();
                    }
                }));
            }
        }

        public bool IsCheckable { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    RaisePropertyChanged(nameof(IsChecked));
                }
            }
        }

        public bool IsNameInEditMode
        {
            get => _isNameInEditMode;
            set
            {
                if (_isNameInEditMode != value)
                {
                    _isNameInEditMode = value;
                    RaisePropertyChanged(nameof(IsNameInEditMode));

                    // Runs only on a change from true to false, so leaving edit mode always
                    // settles the final name and saves.
                    if (!_isNameInEditMode)
                    {
                        EnsureUniqueName(Name);
                    }
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged(nameof(IsSelected));

                    // Deselecting ends editing, which in turn runs the uniqueness check and the
                    // save.
                    if (!value)
                    {
                        IsNameInEditMode = false;
                    }
                }
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    // The item is removed and reinserted before the first item whose name compares
                    // greater ordinally, or appended if none does. Example: in [Alpha, Delta,
                    // Zulu], renaming Zulu to "Beta" gives [Alpha, Delta] and then inserts at
                    // index 1, producing [Alpha, Beta, Delta]. Ordinal order puts uppercase before
                    // lowercase. An item not yet in the list is added here.
                    _name = value;
                    RaisePropertyChanged(nameof(Name));

                    // Move to the correct position in the parent collection.
                    if (_parentCollection.Contains(this))
                    {
                        _parentCollection.Remove(this);
                    }

                    var added = false;
                    for (var i = 0; i < _parentCollection.Count; i++)
                    {
                        if (string.Compare(_parentCollection[i].Name, _name, StringComparison.Ordinal) > 0)
                        {
                            added = true;
                            _parentCollection.Insert(i, this);
                            break;
                        }
                    }

                    if (!added)
                    {
                        _parentCollection.Add(this);
                    }
                }
            }
        }

        public ICommand RenameCommand
        {
            get
            {
                return _renameCommand ?? (_renameCommand = new RelayCommand(() => { IsNameInEditMode = true; }));
            }
        }

        /// <summary>
        /// Compares the name, ignoring case, against every other item and appends " (n)" to the
        /// requested name, starting from 2, until no match remains. Example: "Work" beside "work"
        /// becomes "Work (2)". Assigning Name also re-sorts the item, and the list is saved even
        /// when the name is unchanged.
        /// </summary>
        private void EnsureUniqueName(string name)
        {
            var newName = name;

            var count = 2;
            var isCategoryNameOk = false;
            while (!isCategoryNameOk)
            {
                isCategoryNameOk = true;
                foreach (var existingCategory in _parentCollection.Where(x => x != this))
                {
                    if (existingCategory.Name.Equals(newName, StringComparison.OrdinalIgnoreCase))
                    {
                        isCategoryNameOk = false;
                        break;
                    }
                }

                if (!isCategoryNameOk)
                {
                    newName = $"{name} ({count})";
                    count++;
                }
            }

            if (Name != newName)
            {
                Name = newName;
            }

            SaveCategories();
        }

        /// <summary>
        /// Rebuilds ProgramSettings.Categories from the parent list in its current order and writes
        /// the settings.
        /// </summary>
        private void SaveCategories()
        {
            ProgramSettings.Categories.Clear();
            foreach (var category in _parentCollection)
            {
                var appearanceData = DataUtils.ConvertToAppearanceData(category.Appearance.Data);
                var categoryData = new CategoryData() { Name = category.Name, Appearance = appearanceData };
                ProgramSettings.Categories.Add(categoryData);
            }

            ProgramSettings.Save();
        }
    }
}
