/*
 * Keeps the checkable list of categories shown in the UI. The list is loaded from
 * ProgramSettings.Categories at construction and written back by Save. Every item in All is a
 * CategoryDataViewModel that holds All as its parent collection, so items rename, reorder and
 * delete themselves inside this same list. This view model listens both to the collection and to
 * each item's IsChecked, and after every such change it recomputes IsEmpty, SelectionInfo and
 * AreAllCategoriesSelected. FromCommonCategories merges Categories.Collection into All, and
 * ToCommonCategories replaces that collection with All's contents.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class CategoriesViewModel : BaseViewModel
    {
        /// <summary>
        /// Shown in SelectionInfo when All has no items.
        /// </summary>
        private const string NoCategoriesDefined = "Click the \"New Category\" button to define a category or the \"Import Categories\" button to import categories from other sources.";
        /// <summary>
        /// Shown in SelectionInfo when items exist but none is checked.
        /// </summary>
        private const string NoCategoriesSelected = "Use the checkboxes to select the categories to be included in the output.";
        private bool _areAllCategoriesSelected;
        private bool _isEmpty;
        private ICommand _newCategoryCommand;
        private ICommand _selectAllCategoriesCommand;
        private string _selectionInfo;
        private ICommand _selectNoCategoriesCommand;

        /// <summary>
        /// Insertions made here and by CategoryDataViewModel.Name keep items in ordinal name order.
        /// Items loaded from settings keep their stored order.
        /// </summary>
        public ObservableCollection<CategoryDataViewModel> All { get; } = new ObservableCollection<CategoryDataViewModel>();

        public CategoriesViewModel()
        {
            // InitializeCategories hooks each loaded item by hand and attaches the collection
            // handler only afterwards. The initial load therefore does not run a refresh for every
            // item added.
            InitializeCategories();
        }

        /// <summary>
        /// Written only by RefreshSelectionInfo. Setting it through a binding changes no item.
        /// </summary>
        public bool AreAllCategoriesSelected
        {
            get => _areAllCategoriesSelected;
            set
            {
                if (_areAllCategoriesSelected != value)
                {
                    _areAllCategoriesSelected = value;
                    RaisePropertyChanged(nameof(AreAllCategoriesSelected));
                }
            }
        }

        /// <summary>
        /// Filters All on every read and returns a new list, so callers get a snapshot that later
        /// check changes do not affect.
        /// </summary>
        public IList<CategoryDataViewModel> Checked => All.Where(x => x.IsChecked).ToList();

        public bool IsEmpty
        {
            get => _isEmpty;
            set
            {
                if (_isEmpty != value)
                {
                    _isEmpty = value;
                    RaisePropertyChanged(nameof(IsEmpty));
                }
            }
        }

        public ICommand NewCategoryCommand
        {
            get
            {
                // The command is built on the first get and then reused.
                return _newCategoryCommand ?? (_newCategoryCommand = new RelayCommand(() =>
                {
                    // Searches for a free name, compared ignoring case: "New Category" first, then
                    // "New Category (2)", "(3)" and so on. Example: with "new category" and "New
                    // Category (2)" present, the loop rejects both and settles on "New Category
                    // (3)".
                    var categoryName = "New Category";
                    var count = 2;
                    var isCategoryNameOk = false;
                    while (!isCategoryNameOk)
                    {
                        isCategoryNameOk = true;
                        foreach (var existingCategory in All)
                        {
                            if (existingCategory.Name.Equals(categoryName, StringComparison.OrdinalIgnoreCase))
                            {
                                isCategoryNameOk = false;
                                break;
                            }
                        }

                        if (!isCategoryNameOk)
                        {
                            categoryName = $"New Category ({count})";
                            count++;
                        }
                    }

                    var newCategory = new CategoryData() { Name = categoryName, Appearance = new AppearanceData() };
                    var newCategoryViewModel = new CategoryDataViewModel(All, newCategory);
                    // Add raises CollectionChanged, which hooks this item and refreshes the
                    // counts. Items start checked, so the IsChecked assignment below raises no
                    // further change.
                    All.Add(newCategoryViewModel);
                    newCategoryViewModel.IsChecked = true;
                    newCategoryViewModel.IsSelected = true;
                    // When edit mode later ends, the item makes its name unique and saves the
                    // whole list. Renaming also moves it from the end into its sorted place.
                    newCategoryViewModel.IsNameInEditMode = true;
                }));
            }
        }

        public ICommand SelectAllCategoriesCommand
        {
            get
            {
                return _selectAllCategoriesCommand ?? (_selectAllCategoriesCommand = new RelayCommand(() =>
                {
                    // Each item that actually changes fires Category_PropertyChanged, so the
                    // summary is recomputed once per changed item.
                    foreach (var category in All)
                    {
                        category.IsChecked = true;
                    }
                }));
            }
        }

        public string SelectionInfo
        {
            get => _selectionInfo;
            set
            {
                if (_selectionInfo != value)
                {
                    _selectionInfo = value;
                    RaisePropertyChanged(nameof(SelectionInfo));
                }
            }
        }

        public ICommand SelectNoCategoriesCommand
        {
            get
            {
                return _selectNoCategoriesCommand ?? (_selectNoCategoriesCommand = new RelayCommand(() =>
                {
                    foreach (var category in All)
                    {
                        category.IsChecked = false;
                    }
                }));
            }
        }

        /// <summary>
        /// Matches common categories by exact, case-sensitive name. A missing one is inserted
        /// before the first item whose name sorts after it ordinally, or appended if there is none.
        /// Example: All = [A, C] and common B puts B at index 1. An existing match keeps its name
        /// and check state but gets the common appearance. The merged list is then persisted.
        /// </summary>
        public void FromCommonCategories()
        {
            // Add the common categories to the list if they don't already exist.
            foreach (var category in Categories.Collection)
            {
                var existingCategory = All.FirstOrDefault(x => x.Name == category.Name);
                if (existingCategory == null)
                {
                    var added = false;
                    for (var i = 0; i < All.Count; i++)
                    {
                        if (string.Compare(All[i].Name, category.Name, StringComparison.Ordinal) > 0)
                        {
                            added = true;
                            All.Insert(i, new CategoryDataViewModel(All, category));
                            break;
                        }
                    }

                    if (!added)
                    {
                        All.Add(new CategoryDataViewModel(All, category));
                    }
                }
                else
                {// Update the appearance settings.
                    existingCategory.Appearance = new AppearanceViewModel(category.Appearance);
                }
            }

            Save();
        }

        /// <summary>
        /// Rebuilds ProgramSettings.Categories from scratch in All's order, converting each
        /// appearance to AppearanceData, then writes the settings.
        /// CategoryDataViewModel.SaveCategories does the same from the item side.
        /// </summary>
        public void Save()
        {
            ProgramSettings.Categories.Clear();
            foreach (var category in All)
            {
                var appearanceData = DataUtils.ConvertToAppearanceData(category.Appearance.Data);
                var categoryData = new CategoryData() { Name = category.Name, Appearance = appearanceData };
                ProgramSettings.Categories.Add(categoryData);
            }

            ProgramSettings.Save();
        }

        /// <summary>
        /// Replaces the shared Categories.Collection with new Category objects built from the
        /// current names and appearance data. Nothing is persisted here.
        /// </summary>
        public void ToCommonCategories()
        {
            Categories.Collection.Clear();
            foreach (var category in All)
            {
                Categories.Collection.Add(new Category(category.Name, category.Appearance.Data));
            }
        }

        /// <summary>
        /// Detaches removed items and attaches added ones, so check changes are heard from the
        /// items added through the list. A Replace event supplies both sets of items.
        /// </summary>
        private void Categories_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (CategoryDataViewModel existingItem in e.OldItems)
                {
                    existingItem.PropertyChanged -= Category_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (CategoryDataViewModel newItem in e.NewItems)
                {
                    newItem.PropertyChanged += Category_PropertyChanged;
                }
            }

            RefreshSelectionInfo();
        }

        private void Category_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsChecked affects the counts, so changes to other properties are ignored.
            if (e.PropertyName == nameof(CategoryDataViewModel.IsChecked))
            {
                RefreshSelectionInfo();
            }
        }

        private void InitializeCategories()
        {
            All.Clear();
            foreach (var category in ProgramSettings.Categories)
            {
                var vm = new CategoryDataViewModel(All, category);
                // Hooked by hand because the collection handler is not attached until the loop
                // ends.
                vm.PropertyChanged += Category_PropertyChanged;
                All.Add(vm);
            }

            All.CollectionChanged += Categories_CollectionChanged;
            RefreshSelectionInfo();
        }

        /// <summary>
        /// Example: 5 items with 2 checked give "2 of 5 categories selected." and
        /// AreAllCategoriesSelected false. An empty list gives count and selected both 0, so
        /// AreAllCategoriesSelected becomes true alongside the empty-list message.
        /// </summary>
        private void RefreshSelectionInfo()
        {
            var count = All.Count;
            var selected = Checked.Count;

            IsEmpty = count == 0;

            if (IsEmpty)
            {
                SelectionInfo = NoCategoriesDefined;
            }
            else
            {
                SelectionInfo = selected == 0 ? NoCategoriesSelected : $"{selected} of {count} categories selected.";
            }

            AreAllCategoriesSelected = count == selected;
        }
    }
}
