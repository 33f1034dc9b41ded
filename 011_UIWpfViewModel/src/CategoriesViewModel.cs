/*
 * Keeps an editable list of category view models in sync with the saved program settings and with
 * the shared Categories collection, and tracks which of them are checked. The constructor loads
 * from ProgramSettings.Categories and hooks each item's PropertyChanged before subscribing to the
 * list's CollectionChanged, so items added or removed later are hooked and unhooked by the
 * collection handler. Check and rename events then flow through Category_PropertyChanged to
 * refresh the selection summary and the Names list. Save writes the list back to settings,
 * ToCommonCategories copies it out to the shared collection, and FromCommonCategories merges it
 * back in.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Telerik.Windows.Data;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;

namespace UI.Wpf.ViewModel
{
    public class CategoriesViewModel : BaseViewModel
    {
        #region Fields

        /// <summary>
        /// Shown through SelectionInfo when All has no items; NoCategoriesSelected is shown when
        /// items exist but none is checked.
        /// </summary>
        private const string NoCategoriesDefined = "Click the \"New Category\" button to define a category " +
            "or the \"Import Categories\" button to import categories from other sources.";

        private const string NoCategoriesSelected = "Use the checkboxes to select the categories to be included in the output.";

        private bool _areAllCategoriesSelected;
        private bool _isEmpty;
        private ICommand _newCategoryCommand;
        private ICommand _selectAllCategoriesCommand;
        private string _selectionInfo;
        private ICommand _selectNoCategoriesCommand;

        #endregion Fields

        #region Constructors

        public CategoriesViewModel()
        {
            InitializeCategories();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Each CategoryDataViewModel is constructed with this same collection as its first
        /// argument.
        /// </summary>
        public ObservableCollection<CategoryDataViewModel> All { get; } = new ObservableCollection<CategoryDataViewModel>();

        public bool AreAllCategoriesSelected
        {
            get => _areAllCategoriesSelected;
            set
            {
                if (_areAllCategoriesSelected != value)
                {
                    _areAllCategoriesSelected = value;
                    RaisePropertyChanged("AreAllCategoriesSelected");
                }
            }
        }

        /// <summary>
        /// Builds a new list on every read, so each use rescans All, and changing the returned list
        /// leaves All untouched.
        /// </summary>
        public System.Collections.Generic.IList<CategoryDataViewModel> Checked => All.Where(x => x.IsChecked).ToList();

        public bool IsEmpty
        {
            get => _isEmpty;
            set
            {
                if (_isEmpty != value)
                {
                    _isEmpty = value;
                    RaisePropertyChanged("IsEmpty");
                }
            }
        }

        /// <summary>
        /// The command is created on first access and cached in the field. It picks the first free
        /// name by rescanning All from the start after each change; the comparison ignores case.
        /// For example, if "New Category" and "New Category (2)" exist, the first pass fails and
        /// tries "(2)", the second fails and tries "(3)", and the third pass accepts it.
        /// </summary>
        public ICommand NewCategoryCommand =>
            _newCategoryCommand ?? (_newCategoryCommand = new RelayCommand(() =>
            {
                var name = "New Category";
                var n = 2;

                // Ensure this name is not in use...
                var isValid = false;
                while (!isValid)
                {
                    isValid = true;
                    foreach (var cat in All)
                    {
                        if (cat.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            isValid = false;
                            break;
                        }
                    }

                    if (!isValid)
                    {
                        name = $"New Category ({n})";
                        ++n;
                    }
                }

                var categoryData = new CategoryData()
                { Name = name, Appearance = new AppearanceData() };

                var cvm = new CategoryDataViewModel(All, categoryData);
                // Adding the item raises CollectionChanged, which hooks its PropertyChanged.
                // Because that happens before IsChecked is set on the next line, the check reaches
                // RefreshSelectionInfo.
                All.Add(cvm);
                cvm.IsChecked = true;
                cvm.IsSelected = true;
                cvm.IsNameInEditMode = true;
            }));

        public Telerik.Windows.Data.RadObservableCollection<string> Names { get; } = new Telerik.Windows.Data.RadObservableCollection<string>();

        /// <summary>
        /// Like the other commands, this is created lazily once and then reused.
        /// </summary>
        public ICommand SelectAllCategoriesCommand =>
            _selectAllCategoriesCommand ?? (_selectAllCategoriesCommand = new RelayCommand(() =>
            {
                foreach (var cat in All)
                {
                    cat.IsChecked = true;
                }
            }));

        public string SelectionInfo
        {
            get => _selectionInfo;
            set
            {
                if (_selectionInfo != value)
                {
                    _selectionInfo = value;
                    RaisePropertyChanged("SelectionInfo");
                }
            }
        }

        public ICommand SelectNoCategoriesCommand =>
            _selectNoCategoriesCommand ?? (_selectNoCategoriesCommand = new RelayCommand(() =>
            {
                foreach (var cat in All)
                {
                    cat.IsChecked = false;
                }
            }));

        #endregion Properties

        #region Methods

        /// <summary>
        /// Merges by exact, case-sensitive name, unlike the case-insensitive check in
        /// NewCategoryCommand. A name that is missing is inserted before the first item whose name
        /// sorts ordinally after it: inserting "B" into [A, C] places it at index 1. If no item
        /// sorts after it, it is appended. Items with no match in the shared collection are kept,
        /// and the merged list is always persisted at the end.
        /// </summary>
        public void FromCommonCategories()
        {
            foreach (var category in Categories.Collection)
            {
                var viewModel = All.FirstOrDefault(x => x.Name == category.Name);
                if (viewModel == null)
                {
                    var inserted = false;
                    for (var i = 0; i < All.Count; ++i)
                    {
                        if (string.Compare(All[i].Name, category.Name, StringComparison.Ordinal) > 0)
                        {
                            inserted = true;
                            All.Insert(i, new CategoryDataViewModel(All, category));
                            break;
                        }
                    }

                    if (!inserted)
                    {
                        All.Add(new CategoryDataViewModel(All, category));
                    }
                }
                else
                {
                    // A matching item keeps its name and checked state and only has its appearance
                    // replaced.
                    viewModel.Appearance = new AppearanceViewModel(category.Appearance);
                }
            }

            Save();
        }

        /// <summary>
        /// Rebuilds the settings list from scratch in the current order of All, so settings entries
        /// that are no longer in All are dropped.
        /// </summary>
        public void Save()
        {
            ProgramSettings.Categories.Clear();
            foreach (var cat in All)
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

        /// <summary>
        /// Replaces the shared collection's contents, but does not persist anything; Save is
        /// separate.
        /// </summary>
        public void ToCommonCategories()
        {
            Categories.Collection.Clear();
            foreach (var cat in All)
            {
                Categories.Collection.Add(new Category(cat.Name, cat.Appearance.Data));
            }
        }

        /// <summary>
        /// Unhooking removed items stops their later changes from refreshing this list, and new
        /// items are hooked so that check and rename events are seen.
        /// </summary>
        private void Categories_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (CategoryDataViewModel obj in e.OldItems)
                {
                    obj.PropertyChanged -= Category_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (CategoryDataViewModel obj in e.NewItems)
                {
                    obj.PropertyChanged += Category_PropertyChanged;
                }
            }

            // Names is rebuilt in full from All rather than patched, so its order always matches
            // All after any add, remove or move.
            Names.Clear();
            Names.AddRange(All.Select(x => x.Name));

            RefreshSelectionInfo();
        }

        private void Category_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsChecked")
            {
                RefreshSelectionInfo();
            }
            else if (e.PropertyName == "Name")
            {
                Names.Clear();
                Names.AddRange(All.Select(x => x.Name));
            }
        }

        /// <summary>
        /// Items are hooked by hand here because CollectionChanged is only subscribed after
        /// loading, so these adds do not go through Categories_CollectionChanged and are not hooked
        /// twice.
        /// </summary>
        private void InitializeCategories()
        {
            All.Clear();
            foreach (var catSetting in ProgramSettings.Categories)
            {
                var cat = new CategoryDataViewModel(All, catSetting);
                cat.PropertyChanged += Category_PropertyChanged;
                All.Add(cat);
            }

            // Names is not cleared first; this relies on it being empty when the constructor runs.
            Names.AddRange(All.Select(x => x.Name));
            All.CollectionChanged += Categories_CollectionChanged;

            RefreshSelectionInfo();
        }

        /// <summary>
        /// For example, 5 items with 2 checked give "2 of 5 categories selected." and
        /// AreAllCategoriesSelected false. With no items, total and selected are both 0, so
        /// AreAllCategoriesSelected becomes true alongside IsEmpty.
        /// </summary>
        private void RefreshSelectionInfo()
        {
            var total = All.Count;
            var selected = Checked.Count;

            IsEmpty = total == 0;
            if (IsEmpty)
            {
                SelectionInfo = NoCategoriesDefined;
            }
            else
            {
                if (selected == 0)
                {
                    SelectionInfo = NoCategoriesSelected;
                }
                else
                {
                    SelectionInfo = $"{selected} of {total} categories selected.";
                }
            }

            AreAllCategoriesSelected = total == selected;
        }

        #endregion Methods
    }
}
