/*
 * Represents one category row in an editable, name-sorted list that it shares with its sibling
 * rows through the parent collection passed to its constructor. Renaming re-inserts the row at its
 * ordinal sort position. Leaving edit mode forces the name to be unique among the siblings. Both
 * that step and deletion rewrite the saved category list from the whole collection. Selection,
 * edit mode and name are linked: deselecting ends edit mode, which runs the uniqueness check,
 * which may set the name again and move the row.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class CategoryDataViewModel : BaseViewModel
    {
        #region Fields

        /// <summary>
        /// Shared with every sibling row. Each row adds, removes and re-sorts itself in it, and the
        /// collection's current order is the order in which categories are saved.
        /// </summary>
        private readonly ObservableCollection<CategoryDataViewModel> _parentCollection;

        private AppearanceViewModel _appearance;
        private ICommand _deleteCommand;
        private bool _isChecked = true;
        private bool _isNameInEditMode;
        private bool _isSelected;
        private string _name;
        private ICommand _renameCommand;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Builds the row from a saved category, converting its stored appearance data into the
        /// appearance model the view edits.
        /// </summary>
        public CategoryDataViewModel(ObservableCollection<CategoryDataViewModel> parentCollection, CategoryData category)
        {
            _parentCollection = parentCollection;
            _name = category.Name;
            _appearance = new AppearanceViewModel(DataUtils.ConvertToAppearance(category.Appearance));
        }

        /// <summary>
        /// Builds the row from a category object whose appearance is already in model form, so no
        /// conversion is needed.
        /// </summary>
        public CategoryDataViewModel(ObservableCollection<CategoryDataViewModel> parentCollection, ICategory category)
        {
            _parentCollection = parentCollection;
            _name = category.Name;
            _appearance = new AppearanceViewModel(category.Appearance);
        }

        #endregion Constructors

        #region Properties

        public AppearanceViewModel Appearance
        {
            get => _appearance;
            set
            {
                if (_appearance != value)
                {
                    _appearance = value;
                    RaisePropertyChanged("Appearance");
                }
            }
        }

        public ICommand DeleteCommand =>
            _deleteCommand ?? (_deleteCommand = new RelayCommand(() =>
            {
                // Asks for confirmation in a Windows Forms OK/Cancel box. Cancelling leaves the
                // collection and the settings untouched.
                var result = System.Windows.Forms.MessageBox.Show(
                    "The category '" + Name + "' will be deleted. Click OK to continue.",
                    "Delete Category?",
                    System.Windows.Forms.MessageBoxButtons.OKCancel);
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    _parentCollection.Remove(this);
                    SaveCategories();
                }
            }));

        public bool IsCheckable { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    RaisePropertyChanged("IsChecked");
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
                    RaisePropertyChanged("IsNameInEditMode");
                    // Leaving edit mode is where an edited name is committed: it is made unique
                    // among the siblings and the list is saved.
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
                    RaisePropertyChanged("IsSelected");
                    // Losing selection ends any rename in progress, which in turn commits it.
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
                    _name = value;
                    RaisePropertyChanged("Name");

                    // Removing first keeps the scan below from comparing the row against itself.
                    // If the row was not in the collection, the setter still adds it.
                    if (_parentCollection.Contains(this))
                    {
                        _parentCollection.Remove(this);
                    }

                    var inserted = false;
                    // Inserts before the first row whose name sorts after the new one by ordinal
                    // comparison. For example, with rows Apple and Cherry and the new name Banana,
                    // Apple compares lower and Cherry higher, so the row goes at index 1. Rows
                    // with an equal name stay before this row, and a name that sorts after all
                    // others falls through to Add.
                    for (var i = 0; i < _parentCollection.Count; ++i)
                    {
                        if (string.Compare(_parentCollection[i].Name, _name, StringComparison.Ordinal) > 0)
                        {
                            _parentCollection.Insert(i, this);
                            inserted = true;
                            break;
                        }
                    }

                    if (!inserted)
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
                if (_renameCommand == null)
                {
                    _renameCommand = new RelayCommand(() =>
                    {
                        IsNameInEditMode = true;
                    });
                }
                return _renameCommand;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Compares case-insensitively against every other row and appends a counter to the
        /// original name until no match remains. For example, Work with siblings work and Work (2)
        /// tries Work (2), then settles on Work (3). Suffixes are built from the original name, not
        /// stacked, and settings are saved even when no change was needed.
        /// </summary>
        private void EnsureUniqueName(string name)
        {
            var uniqueName = name;
            var n = 2;

            var isValid = false;
            while (!isValid)
            {
                isValid = true;
                foreach (var cat in _parentCollection.Where(x => x != this))
                {
                    if (cat.Name.Equals(uniqueName, StringComparison.OrdinalIgnoreCase))
                    {
                        isValid = false;
                        break;
                    }
                }

                if (!isValid)
                {
                    uniqueName = $"{name} ({n})";
                    ++n;
                }
            }

            if (Name != uniqueName)
            {
                // Assigning through the property also re-sorts the row under its new name.
                Name = uniqueName;
            }

            SaveCategories();
        }

        /// <summary>
        /// Replaces the saved category list with one entry per row in collection order, converting
        /// each appearance back to its stored form, then writes the settings.
        /// </summary>
        private void SaveCategories()
        {
            ProgramSettings.Categories.Clear();
            foreach (var cat in _parentCollection)
            {
                var app = DataUtils.ConvertToAppearanceData(cat.Appearance.Data);
                var catSetting = new CategoryData
                {
                    Name = cat.Name,
                    Appearance = app
                };
                ProgramSettings.Categories.Add(catSetting);
            }

            ProgramSettings.Save();
        }

        #endregion Methods
    }
}
