/*
 * Presents the template picker: it groups template files into collapsible styles, keeps a flat
 * ordered list for next and previous navigation, and tracks a single selected file and its style.
 * Templates come from the constructor's list and later from a file watcher on the user template
 * folder, and each passes through AddTemplateFile and then AddTemplateFileInternal, which update
 * both the style groups and the flat list. The selection setter moves the per-file command
 * handlers to the current file, so customize, export, remove, restore and double-click are only
 * heard from the selected template. Search text filters files and styles in place, and several
 * settings are persisted through ProgramSettings as they change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight.CommandWpf;
using UI.Wpf.View.Windows;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public abstract class BaseSelectableTemplateViewModel : BaseViewModel
    {
        /// <summary>
        /// Watches only *.xltp files in the user-defined template folder; changed files are added
        /// or refreshed, and deleted ones are either redirected to the installed copy or dropped
        /// from the lists.
        /// </summary>
        private readonly FileSystemWatcher _fileWatcher = new FileSystemWatcher();
        /// <summary>
        /// The add-in sequence is copied into a list so every template added later can look up its
        /// add-in by style without enumerating the source again.
        /// </summary>
        private readonly List<Lazy<ITemplate, ITemplateType>> _templateAddInsList;

        /// <summary>
        /// Pseudo-style holding favorite templates; it is passed to every TemplateFileViewModel and
        /// kept as the first entry of TemplateStyles.
        /// </summary>
        private readonly TemplateStyleViewModel _favorites;

        private ICommand _clearSearchCommand;
        private ICommand _closeTemplateCarouselCommand;
        private ICommand _contactUsCommand;
        private bool _isCustomTemplateOfferExpanded = true;
        private bool _isExampleCarouselVisible;
        private PurchaseViewModel _purchase;

        private bool _searchFoundNoResults;
        private string _searchText = "";
        private TemplateFileViewModel _selectedTemplateFile;
        private TemplateStyleViewModel _selectedTemplateStyle;
        private ICommand _selectNextTemplateCommand;
        private ICommand _selectPreviousTemplateCommand;

        public ObservableCollection<TemplateFileViewModel> TemplateFiles { get; } =
            new ObservableCollection<TemplateFileViewModel>();

        public ObservableCollection<TemplateStyleViewModel> TemplateStyles { get; } =
            new ObservableCollection<TemplateStyleViewModel>();

        /// <summary>
        /// Dispatcher is still null while the constructor runs, so every initial add happens
        /// directly on the calling thread.
        /// </summary>
        protected BaseSelectableTemplateViewModel(IEnumerable<Lazy<ITemplate, ITemplateType>> templateAddIns,
            IList<TemplateFile> templateFiles)
        {
            // Setting EnableRaisingEvents before the handlers are attached means events raised in
            // that gap are not handled.
            _fileWatcher.Path = FileUtils.TemplatePathUserDefined;
            _fileWatcher.Filter = "*.xltp";
            _fileWatcher.EnableRaisingEvents = true;
            _fileWatcher.Changed += FileWatcher_Changed;
            _fileWatcher.Deleted += FileWatcher_Deleted;

            _favorites = TemplateStyleViewModel.CreateFavorites();
            TemplateStyles.Add(_favorites);

            _templateAddInsList = templateAddIns.ToList();

            // Templates are added sorted by Type, then Title, so the flat list starts in group
            // order and within-group inserts only have to place later arrivals.
            foreach (var templateFile in from templateFile in templateFiles
                orderby templateFile.Type, templateFile.Title
                select templateFile) AddTemplateFile(templateFile);

            // Assigning through the property only persists when the value differs from the field's
            // default of true, e.g. a stored collapsed flag of false yields true and writes
            // nothing.
            IsCustomTemplateOfferExpanded = !ProgramSettings.CustomTemplateOfferCollapsed;

            // If no file matched ProgramSettings.DefaultTemplateTitle during the adds, the first
            // style holding a file titled "Default Month Template" is selected and expanded; the
            // inner break and this check leave both loops at the first match.
            if (SelectedTemplateFile == null)
                foreach (var templateStyle in TemplateStyles)
                {
                    foreach (var templateFile in templateStyle.TemplateFiles)
                        if (templateFile.Title == "Default Month Template")
                        {
                            SelectedTemplateStyle = templateStyle;
                            templateStyle.IsExpanded = true;
                            SelectedTemplateFile = templateFile;

                            break;
                        }

                    if (SelectedTemplateFile != null)
                        break;
                }

            // Set through the field so that startup does not save settings or raise
            // ExampleCarouselOptionChanged.
            _isExampleCarouselVisible = ProgramSettings.ShowExampleCarousel;
            // Hooks SelectedChanged for every file present now; files added to a style's
            // collection later are hooked by TemplateFiles_CollectionChanged.
            RefreshEvents();
        }


        /// <summary>
        /// Static, so every listener hears a change made from any instance.
        /// </summary>
        public static event EventHandler ExampleCarouselOptionChanged;

        public event EventHandler CustomizeTemplateCommanded;
        public event EventHandler SelectedTemplateChanged;

        /// <summary>
        /// Clearing SearchText already calls ClearSearch when the text changes; the explicit call
        /// also collapses and deselects when the text was already empty.
        /// </summary>
        public ICommand ClearSearchCommand
        {
            get
            {
                return _clearSearchCommand ?? (_clearSearchCommand = new RelayCommand(() =>
                {
                    try
                    {
                        SearchText = "";
                        ClearSearch();
                    }
                    catch (Exception e)
                    {
                        FormError.ShowError(e);
                    }
                }));
            }
        }

        public ICommand CloseTemplateCarouselCommand
        {
            get
            {
                return _closeTemplateCarouselCommand ?? (_closeTemplateCarouselCommand = new RelayCommand(() =>
                {
                    try
                    {
                        IsExampleCarouselVisible = false;
                    }
                    catch (Exception e)
                    {
                        FormError.ShowError(e);
                    }
                }));
            }
        }

        /// <summary>
        /// Opens the vendor contact page; failures are shown through FormError rather than thrown.
        /// </summary>
        public ICommand ContactUsCommand
        {
            get
            {
                return _contactUsCommand ?? (_contactUsCommand = new RelayCommand(() =>
                {
                    try
                    {
                        ProcessUtils.OpenWebPage("https://www.calendar-vendor.example/Contact-Us");
                    }
                    catch (Exception e)
                    {
                        FormError.ShowError(e);
                    }
                }));
            }
        }

        /// <summary>
        /// When set, new styles and files are created on this dispatcher, because watcher events
        /// arrive on thread-pool threads and the observable collections are bound to the UI.
        /// </summary>
        public Dispatcher Dispatcher { get; set; }

        /// <summary>
        /// Persists the inverse into ProgramSettings.CustomTemplateOfferCollapsed but does not call
        /// Save here, unlike IsExampleCarouselVisible.
        /// </summary>
        public bool IsCustomTemplateOfferExpanded
        {
            get { return _isCustomTemplateOfferExpanded; }
            set
            {
                if (_isCustomTemplateOfferExpanded != value)
                {
                    _isCustomTemplateOfferExpanded = value;
                    ProgramSettings.CustomTemplateOfferCollapsed = !value;

                    RaisePropertyChanged("IsCustomTemplateOfferExpanded");
                }
            }
        }

        /// <summary>
        /// Each real change is saved at once and broadcast through the static
        /// ExampleCarouselOptionChanged event.
        /// </summary>
        public bool IsExampleCarouselVisible
        {
            get { return _isExampleCarouselVisible; }
            set
            {
                if (_isExampleCarouselVisible != value)
                {
                    _isExampleCarouselVisible = value;
                    RaisePropertyChanged("IsExampleCarouselVisible");

                    ProgramSettings.ShowExampleCarousel = value;
                    ProgramSettings.Save();

                    ExampleCarouselOptionChanged?.Invoke(this, null);
                }
            }
        }

        public bool SearchFoundNoResults
        {
            get { return _searchFoundNoResults; }
            set
            {
                if (_searchFoundNoResults != value)
                {
                    _searchFoundNoResults = value;
                    RaisePropertyChanged("SearchFoundNoResults");
                }
            }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    RaisePropertyChanged("SearchText");

                    // Matching uses the trimmed text; an empty string has IndexOf 0 everywhere, so
                    // no file is filtered when the search is blank.
                    var search = _searchText.Trim();
                    foreach (var templateStyle in TemplateStyles)
                    {
                        var anyFileMatches = false;
                        foreach (var templateFile in templateStyle.TemplateFiles)
                        {
                            // A file stays visible if its title or description contains the text,
                            // ignoring case; hidden files are also deselected.
                            templateFile.IsFiltered =
                                templateFile.Title.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 &&
                                templateFile.Description.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0;

                            if (!templateFile.IsFiltered)
                                anyFileMatches = true;
                            else
                                templateFile.IsSelected = false;
                        }

                        // A style is hidden only when none of its files match, the search is
                        // non-empty and its own name does not match; e.g. searching "week" keeps a
                        // style named "Weekly" open even if every file in it is hidden.
                        templateStyle.IsFiltered = !anyFileMatches && !string.IsNullOrEmpty(search) &&
                                                   templateStyle.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0;
                        templateStyle.IsExpanded = !templateStyle.IsFiltered;
                    }

                    // True when every style, favorites included, is hidden; with no styles at all
                    // All returns true.
                    SearchFoundNoResults = TemplateStyles.All(t => t.IsFiltered);

                    // A selected file that the filter just hid is dropped from the selection.
                    if (SelectedTemplateFile?.IsFiltered ?? false)
                        SelectedTemplateFile = null;
                    // An empty search restores the resting state: every style collapsed and
                    // nothing selected.
                    if (string.IsNullOrEmpty(_searchText))
                        ClearSearch();
                }
            }
        }

        public TemplateFileViewModel SelectedTemplateFile
        {
            get { return _selectedTemplateFile; }
            set
            {
                // Reference comparison means assigning the same view model again does nothing,
                // including raising no events.
                if (!ReferenceEquals(_selectedTemplateFile, value))
                {
                    // Unhooks the previous file first so commands from a file that is no longer
                    // selected are not handled.
                    if (_selectedTemplateFile != null)
                    {
                        _selectedTemplateFile.CustomizeCommanded -= SelectedTemplateFile_CustomizeCommanded;
                        _selectedTemplateFile.ExportCommanded -= SelectedTemplateFile_ExportCommanded;
                        _selectedTemplateFile.RestoreCommanded -= SelectedTemplateFile_RestoreCommanded;
                        _selectedTemplateFile.RemoveCommanded -= SelectedTemplateFile_RemoveCommanded;
                        _selectedTemplateFile.TemplateDoubleClicked -= SelectedTemplateFile_TemplateDoubleClicked;
                    }

                    _selectedTemplateFile = value;

                    // The owning style is found by scanning every style; for null or a file not in
                    // any style it becomes null.
                    SelectedTemplateStyle = TemplateStyles.FirstOrDefault(x => x.TemplateFiles.Contains(_selectedTemplateFile));
                    RaisePropertyChanged("SelectedTemplateFile");

                    // Listeners run before the new file's handlers are attached and before
                    // IsSelected is set on it.
                    SelectedTemplateChanged?.Invoke(this, null);

                    if (_selectedTemplateFile != null)
                    {
                        _selectedTemplateFile.CustomizeCommanded += SelectedTemplateFile_CustomizeCommanded;
                        _selectedTemplateFile.ExportCommanded += SelectedTemplateFile_ExportCommanded;
                        _selectedTemplateFile.RestoreCommanded += SelectedTemplateFile_RestoreCommanded;
                        _selectedTemplateFile.RemoveCommanded += SelectedTemplateFile_RemoveCommanded;
                        _selectedTemplateFile.TemplateDoubleClicked += SelectedTemplateFile_TemplateDoubleClicked;
                    }

                    if (_selectedTemplateFile != null)
                        _selectedTemplateFile.IsSelected = true;

                    // Refers to the style found above, so it is marked selected and expanded after
                    // the file is.
                    if (_selectedTemplateStyle != null)
                    {
                        _selectedTemplateStyle.IsSelected = true;
                        _selectedTemplateStyle.IsExpanded = true;
                    }
                }
            }
        }

        public TemplateStyleViewModel SelectedTemplateStyle
        {
            get { return _selectedTemplateStyle; }
            set
            {
                if (!ReferenceEquals(_selectedTemplateStyle, value))
                {
                    _selectedTemplateStyle = value;
                    RaisePropertyChanged("SelectedTemplateStyle");
                }
            }
        }

        /// <summary>
        /// When nothing is selected IndexOf returns -1, so the command is enabled for any non-empty
        /// list and selects the first entry; at the last entry it is disabled.
        /// </summary>
        public ICommand SelectNextTemplateCommand
        {
            get
            {
                return _selectNextTemplateCommand ?? (_selectNextTemplateCommand = new RelayCommand(() =>
                {
                    try
                    {
                        var currentIndex = TemplateFiles.IndexOf(SelectedTemplateFile);
                        if (currentIndex < TemplateFiles.Count - 1)
                            SelectedTemplateFile = TemplateFiles[currentIndex + 1];
                    }
                    catch (Exception e)
                    {
                        FormError.ShowError(e);
                    }
                }, () => TemplateFiles.IndexOf(SelectedTemplateFile) < TemplateFiles.Count - 1));
            }
        }

        /// <summary>
        /// Disabled at the first entry and when nothing is selected (IndexOf -1).
        /// </summary>
        public ICommand SelectPreviousTemplateCommand
        {
            get
            {
                return _selectPreviousTemplateCommand ?? (_selectPreviousTemplateCommand = new RelayCommand(() =>
                {
                    try
                    {
                        var currentIndex = TemplateFiles.IndexOf(SelectedTemplateFile);
                        if (currentIndex > 0)
                        {
                            // The owning style of the previous entry is expanded before the
                            // selection moves onto it.
                            var templateStyle = TemplateStyles.FirstOrDefault(x => x.TemplateFiles.Contains(TemplateFiles[currentIndex - 1]));
                            if (templateStyle != null)
                                templateStyle.IsExpanded = true;

                            SelectedTemplateFile = TemplateFiles[currentIndex - 1];
                        }
                    }
                    catch (Exception e)
                    {
                        FormError.ShowError(e);
                    }
                }, () => TemplateFiles.IndexOf(SelectedTemplateFile) > 0));
            }
        }

        /// <summary>
        /// Detaches the watcher's Changed handler and every per-file SelectedChanged and collection
        /// handler, and lets each file view model clean itself up.
        /// </summary>
        public override void Cleanup()
        {
            _fileWatcher.Changed -= FileWatcher_Changed;

            foreach (var style in TemplateStyles)
            {
                style.TemplateFiles.CollectionChanged -= TemplateFiles_CollectionChanged;
                foreach (var templateFile in style.TemplateFiles)
                {
                    templateFile.Cleanup();
                    templateFile.SelectedChanged -= TemplateFile_SelectedChanged;
                }
            }
        }

        /// <summary>
        /// Derived view models override this to react when the selected template is double-clicked.
        /// </summary>
        protected virtual void HandleDoubleClick() { }

        /// <summary>
        /// Finds or creates the style named after the file's Type, then adds the file unless that
        /// style already holds one with the same filename.
        /// </summary>
        private void AddTemplateFile(TemplateFile templateFile)
        {
            var style = TemplateStyles.FirstOrDefault(t => t.Name == templateFile.Type);
            // The add-in is matched by its metadata style against the file's Type and may be null,
            // in which case the style is still created but no file is added.
            var addIn = _templateAddInsList.FirstOrDefault(t => t.Metadata.Style == templateFile.Type)?.Value;
            if (style == null)
            {
                // Style creation runs on the dispatcher when one is set, because TemplateStyles is
                // observed by the UI.
                if (Dispatcher != null)
                    Dispatcher.Invoke(() =>
                        {
                            style = new TemplateStyleViewModel(templateFile.Type, addIn);
                            TemplateStyles.Add(style);
                        }
                    );
                else
                {
                    style = new TemplateStyleViewModel(templateFile.Type, addIn);
                    TemplateStyles.Add(style);
                }
            }
            else if (style.TemplateFiles.Any(x => x.File.Filename == templateFile.Filename))
                return;

            // Reaching here means the style is new or had no file with this filename, so
            // duplicates from repeated watcher events are skipped.
            if (Dispatcher != null)
                Dispatcher.Invoke(() => AddTemplateFileInternal(templateFile, addIn, style));
            else
                AddTemplateFileInternal(templateFile, addIn, style);
        }

        /// <summary>
        /// Adds the file view model to its style, places it in the flat list, and applies the
        /// default-template and favorites settings.
        /// </summary>
        private void AddTemplateFileInternal(TemplateFile templateFile, ITemplate addIn, TemplateStyleViewModel style)
        {
            if (addIn != null)
            {
                var templateFileVm = new TemplateFileViewModel(templateFile, addIn, _favorites);
                style.InsertTemplate(templateFileVm);

                var found = false;
                // An entry with the same title is replaced in place: the new one goes to the old
                // one's index and the old one is then removed, keeping the list position.
                var foundTemplateFile = TemplateFiles.FirstOrDefault(x => x.Title == templateFileVm.Title);
                if (foundTemplateFile != null)
                {
                    TemplateFiles.Insert(TemplateFiles.IndexOf(foundTemplateFile), templateFileVm);
                    TemplateFiles.Remove(foundTemplateFile);
                }
                else
                {
                    // Otherwise the new entry goes before the first entry of the same Type whose
                    // title sorts after it by ordinal order; e.g. same-type titles "A" and "C"
                    // with new "B" give "A", "B", "C".
                    foreach (var x in TemplateFiles.Where(x => x.Type == templateFileVm.Type))
                    {
                        if (string.Compare(x.Title, templateFileVm.Title, StringComparison.Ordinal) > 0)
                        {
                            TemplateFiles.Insert(TemplateFiles.IndexOf(x), templateFileVm);
                            found = true;

                            break;
                        }
                    }

                    // With no later title of that type the entry is appended to the end of the
                    // whole flat list.
                    if (!found)
                        TemplateFiles.Add(templateFileVm);
                }

                // A file whose title equals the saved default becomes the selection as it is
                // added, and its style is expanded.
                if (ProgramSettings.DefaultTemplateTitle == templateFileVm.Title)
                {
                    templateFileVm.IsSelected = true;
                    style.IsExpanded = true;
                    style.IsSelected = true;
                    SelectedTemplateFile = templateFileVm;
                    SelectedTemplateStyle = style;
                }

                // A favorite with the same title is replaced so the favorites style holds the
                // newest view model for that title.
                if (ProgramSettings.FavoriteTemplateTitles.Contains(templateFileVm.Title))
                {
                    var favoritesFileVm = _favorites.TemplateFiles.FirstOrDefault(x => x.Title == templateFileVm.Title);
                    if (favoritesFileVm != null)
                        _favorites.TemplateFiles.Remove(favoritesFileVm);

                    _favorites.InsertTemplate(templateFileVm);
                }
            }
        }

        /// <summary>
        /// Collapses every style, clears every file's IsSelected, then clears the selection, which
        /// also clears SelectedTemplateStyle.
        /// </summary>
        private void ClearSearch()
        {
            foreach (var templateStyle in TemplateStyles)
            {
                templateStyle.IsExpanded = false;
                foreach (var templateFile in templateStyle.TemplateFiles)
                {
                    templateFile.IsSelected = false;
                }
            }
            SelectedTemplateFile = null;
        }

        /// <summary>
        /// Only deletes the file on disk; the lists are updated afterwards by FileWatcher_Deleted
        /// when the watcher sees the delete.
        /// </summary>
        private void DeleteTemplate(TemplateFileViewModel template)
        {
            template.File.Delete();
        }

        /// <summary>
        /// Any change to a watched file is treated as an add-or-refresh; AddTemplateFile ignores a
        /// file whose filename is already listed in its style.
        /// </summary>
        private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Unlicensed (None) and Lite licences do not pick up changes in the user template folder.
                if (LicenseValidator.Instance.LicenseType != LicenseType.None
                    && LicenseValidator.Instance.LicenseType != LicenseType.Lite)
                {
                    // The file is loaded from the event path and only valid templates are added.
                    var templateFile = new TemplateFile(e.FullPath);
                    if (templateFile.IsValid)
                        AddTemplateFile(templateFile);
                }
            }
            catch
            {
                // eat exception to eliminate multiple errors (file open, etc.)
            }
        }

        /// <summary>
        /// A delete in the user folder either points the matching view model at the file of the
        /// same name in the default template folder, or removes it from its style and the flat
        /// list.
        /// </summary>
        private void FileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                // The installed copy is looked up by the deleted file's name alone, within
                // FileUtils.TemplatePathDefault.
                var originalTemplateFileName = Path.Combine(FileUtils.TemplatePathDefault, e.Name);
                var restored = false;
                // The whole update runs on the dispatcher; when Dispatcher is null nothing is
                // done.
                Dispatcher?.Invoke(() =>
                {
                    if (File.Exists(originalTemplateFileName))
                    {
                        foreach (var style in TemplateStyles)
                        {
                            var templateFile = style.TemplateFiles.FirstOrDefault(x => x.File.Filename == e.FullPath);
                            if (templateFile != null)
                            {
                                // On restore the view model keeps its place in the lists and only
                                // its filename changes, and CanBeRestored is cleared.
                                if (!string.IsNullOrEmpty(originalTemplateFileName))
                                {
                                    templateFile.File.Filename = originalTemplateFileName;
                                    templateFile.CanBeRestored = false;
                                }

                                restored = true;
                                break;
                            }
                        }
                    }

                    // With no installed copy the file is removed from whichever styles hold it,
                    // and separately from the flat list.
                    if (!restored)
                    {
                        foreach (var style in TemplateStyles)
                        {
                            var templateFile = style.TemplateFiles.FirstOrDefault(x => x.File.Filename == e.FullPath);
                            if (templateFile != null)
                            {
                                style.TemplateFiles.Remove(templateFile);
                            }
                        }
                        // Removing from a style collection unhooks SelectedChanged through
                        // TemplateFiles_CollectionChanged; the flat list is updated on its own.
                        var flatListEntry = TemplateFiles.FirstOrDefault(x => x.File.Filename == e.FullPath);
                        if (flatListEntry != null)
                            TemplateFiles.Remove(flatListEntry);
                    }
                });
            }
            catch
            {
                // eat exception to eliminate multiple errors (file open, etc.)
            }
        }

        /// <summary>
        /// Subscribes to each style's collection changes and each existing file's selection change;
        /// called once, from the constructor.
        /// </summary>
        private void RefreshEvents()
        {
            foreach (var style in TemplateStyles)
            {
                style.TemplateFiles.CollectionChanged += TemplateFiles_CollectionChanged;
                foreach (var templateFile in style.TemplateFiles)
                    templateFile.SelectedChanged += TemplateFile_SelectedChanged;
            }
        }

        /// <summary>
        /// Forwarded with this view model as sender rather than the file.
        /// </summary>
        private void SelectedTemplateFile_CustomizeCommanded(object sender, EventArgs e)
        {
            CustomizeTemplateCommanded?.Invoke(this, null);
        }

        /// <summary>
        /// async void so it can await purchase setup from an event handler; any exception is caught
        /// here and shown through FormError.
        /// </summary>
        private async void SelectedTemplateFile_ExportCommanded(object sender, EventArgs e)
        {
            try
            {
            // When the license lacks export, affiliates get a yes/no prompt that may open the
            // license page, and everyone else gets the purchase window; with export available the
            // selected file exports itself.
            if (!LicenseValidator.Instance.IsFeatureAvailable(FeatureType.Export))
            {
                var message = $"The ability to export templates is not available in {LicenseValidator.Instance.LicenseType.GetDescription()}. Would you like to upgrade?";
                if (Pribedex.PrintableCal.Data.Licensing.Licensing.IsAffiliate)
                {
                    try
                    {
                        // The carousel window's on-top state is dropped while the message box is
                        // up and restored in finally, even if the box throws.
                        TemplateCarouselWindow.ShowOnTop(false);
                        if (MessageBox.Show(message, "Upgrade?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            ProcessUtils.OpenWebPage("https://www.calendar-vendor.example/License");
                    }
                    finally
                    {
                        TemplateCarouselWindow.ShowOnTop(true);
                    }
                }
                else
                {
                    // The purchase view model is created once and reused on later export attempts;
                    // if InitializeAsync returns false no window is shown.
                    if (_purchase == null)
                        _purchase = new PurchaseViewModel();

                    if (await _purchase.InitializeAsync())
                    {
                        _purchase.IntroText = message;
                        var wnd = new PurchaseWindow(_purchase);
                        wnd.ShowDialog();
                    }
                }
            }
            else
                SelectedTemplateFile.File?.Export();
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Asks for confirmation and then deletes the file; the list update follows from the
        /// watcher's delete handling.
        /// </summary>
        private void SelectedTemplateFile_RemoveCommanded(object sender, EventArgs e)
        {
            try
            {
                var templateFileViewModel = (TemplateFileViewModel)sender;
                var templateFile = templateFileViewModel.File;

                try
                {
                    // The carousel is taken off top for the dialog and put back in finally
                    // whatever the outcome.
                    TemplateCarouselWindow.ShowOnTop(false);
                    if (MessageBox.Show($"The template named '{templateFile.Title}' will be removed from the list of available templates.\n\nClick OK to continue removing the template.",
                            "Remove Template",
                            MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        DeleteTemplate(templateFileViewModel);
                    }
                }
                finally
                {
                    TemplateCarouselWindow.ShowOnTop(true);
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Restoring is done by deleting the user copy: FileWatcher_Deleted then points the view
        /// model at the installed file of the same name in the default folder.
        /// </summary>
        private void SelectedTemplateFile_RestoreCommanded(object sender, EventArgs e)
        {
            try
            {
                var templateFileViewModel = (TemplateFileViewModel)sender;
                var templateFile = templateFileViewModel.File;

                try
                {
                    TemplateCarouselWindow.ShowOnTop(false);
                    if (MessageBox.Show($"Modifications to the template named '{templateFile.Title}' will be undone. The template will be restored to the originally installed version.\n\nClick OK to continue restoring the template.",
                            "Restore Template",
                            MessageBoxButtons.OKCancel) == DialogResult.OK)
                    {
                        DeleteTemplate(templateFileViewModel);
                    }
                }
                finally
                {
                    TemplateCarouselWindow.ShowOnTop(true);
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Only the selected file's double-click reaches here, since the handler is attached by the
        /// selection setter.
        /// </summary>
        private void SelectedTemplateFile_TemplateDoubleClicked(object sender, EventArgs e)
        {
            HandleDoubleClick();
        }

        /// <summary>
        /// Makes the sender the selection and then sets IsSelected on every style and file so
        /// exactly the sender and its style are marked.
        /// </summary>
        private void TemplateFile_SelectedChanged(object sender, EventArgs e)
        {
            SelectedTemplateFile = (TemplateFileViewModel)sender;

            foreach (var style in TemplateStyles)
            {
                style.IsSelected = style.TemplateFiles.Contains(SelectedTemplateFile);

                foreach (var file in style.TemplateFiles)
                {
                    file.IsSelected = file == SelectedTemplateFile;
                }
            }
            // Raised even when the sender was already selected, in which case the setter raised
            // nothing.
            SelectedTemplateChanged?.Invoke(this, null);
        }

        /// <summary>
        /// Keeps SelectedChanged subscriptions in step with each style's file collection, unhooking
        /// removed items and hooking added ones.
        /// </summary>
        private void TemplateFiles_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems?.Count > 0)
            {
                foreach (var item in e.OldItems)
                    ((TemplateFileViewModel)item).SelectedChanged -= TemplateFile_SelectedChanged;
            }

            if (e.NewItems?.Count > 0)
            {
                foreach (var item in e.NewItems)
                    ((TemplateFileViewModel)item).SelectedChanged += TemplateFile_SelectedChanged;
            }
        }
    }
}
