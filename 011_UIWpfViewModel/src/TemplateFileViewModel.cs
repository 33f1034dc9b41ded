/*
 * Wraps one template file and the add-in that renders it as a selectable, customizable item. The
 * constructor builds an editor view model for each add-in option, applies saved values from
 * ProgramSettings, then evaluates which editors apply given the others' values. Editors write
 * straight into the add-in's option objects, and each Value notification from an editor recomputes
 * HasNonDefaultTemplateSetting. NextCommand and DoubleClickCommand copy editor values back to the
 * add-in and store persistent ones, plus the add-in's Word output options, in ProgramSettings
 * before raising their events. Back, Customize, Export, Remove and Restore only raise events for
 * the owning view. Favorites are kept twice: as titles in ProgramSettings and as clones in a
 * shared TemplateStyleViewModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class TemplateFileViewModel : BaseViewModel
    {
        /// <summary>
        /// Supplies the option definitions, the Style key for saved settings and the Word output
        /// options; editors wrap its option objects, so edits change the add-in itself.
        /// </summary>
        private readonly ITemplate _addIn;
        /// <summary>
        /// Only configured and enabled for files in the user-defined folder; Cleanup detaches its
        /// handler.
        /// </summary>
        private readonly FileSystemWatcher _fileWatcher = new FileSystemWatcher();
        private ICommand _addToFavoritesCommand;
        private ICommand _backCommand;
        private bool _canBeRestored;
        private ICommand _customizeCommand;
        private ICommand _doubleClickCommand;
        private ICommand _exportTemplateCommand;
        /// <summary>
        /// Shared favorites group, handed unchanged to every clone, so an original and its copies
        /// all refer to the same group.
        /// </summary>
        private TemplateStyleViewModel _favorites;
        private bool _hasNonDefaultTemplateSetting;
        private bool _isFiltered;
        private bool _isSelected;
        private ICommand _nextCommand;
        private ICommand _removeFromFavoritesCommand;
        private ICommand _removeTemplateCommand;
        private ICommand _restoreDefaultSettingsCommand;
        private ICommand _restoreTemplateCommand;

        /// <summary>
        /// Editors in add-in option order, at most one per label, because CreateOption reuses an
        /// editor whose label is already present; SaveOptions and the dependency refresh look
        /// editors up by label.
        /// </summary>
        public ObservableCollection<TemplateOptionViewModelBase> Options { get; } = new ObservableCollection<TemplateOptionViewModelBase>();

        public TemplateFileViewModel(
            TemplateFile templateData,
            ITemplate addIn,
            TemplateStyleViewModel favorites)
        {
            _addIn = addIn;
            _favorites = favorites;
            File = templateData;

            // Create property controls from the optons provided by the template.
            foreach (var option in _addIn.TemplateOptions)
            {
                // An option whose label already has an editor, or whose type has no editor, adds
                // nothing.
                CreateOption(option);
            }

            // Saved values go into the add-in's option objects, which the editors read through.
            LoadOptions();

            // Once all options are created, set the 'IsApplicable' on the properties that have 'DependsOn' properties.
            foreach (var option in Options)
            {
                // Must run only after every editor exists, because each call searches Options for
                // its dependents; an editor created later would be missed.
                option.RefreshDependentControls();
            }

            var fileInfo = new FileInfo(File.Filename);
            // Exact string comparison with the user-defined folder path; only files there get the
            // restore check and the watcher.
            if (fileInfo.DirectoryName == FileUtils.TemplatePathUserDefined)
            {
                var di = new DirectoryInfo(FileUtils.TemplatePathDefault);
                var searchResult = di.GetFiles(fileInfo.Name, SearchOption.TopDirectoryOnly);

                // Restorable when the default folder holds a file with the same name, so a
                // user-defined copy can be replaced by its default.
                _canBeRestored = searchResult.Length > 0;

                // Listen for changes to the file.  This happens when the user deletes an individual template.
                _fileWatcher.Path = FileUtils.TemplatePathUserDefined;
                // Filtering on the file name limits events to this one file; only Changed is
                // subscribed, not creation, deletion or renaming.
                _fileWatcher.Filter = fileInfo.Name;
                _fileWatcher.EnableRaisingEvents = true;
                _fileWatcher.Changed += FileWatcher_Changed;
            }

            // Initial value from the just-loaded options; later updates come through
            // CreatedOption_PropertyChanged.
            RefreshHasNonDefaultTemplateSetting();
        }

        /// <summary>
        /// Each of these is raised with this view model as sender and null arguments; the owning
        /// view decides what happens.
        /// </summary>
        public event EventHandler BackCommanded;
        public event EventHandler CustomizeCommanded;
        public event EventHandler ExportCommanded;
        public event EventHandler NextCommanded;
        public event EventHandler RemoveCommanded;
        public event EventHandler RestoreCommanded;
        public event EventHandler SelectedChanged;
        public event EventHandler TemplateDoubleClicked;

        public ICommand AddToFavoritesCommand
        {
            get
            {
                // Titles act as the key: the settings list and the group are both checked by
                // title, so two templates sharing a title count as one favorite.
                return _addToFavoritesCommand ?? (_addToFavoritesCommand = new RelayCommand(
                           () =>
                           {
                               // Add the title to program settings
                               if (!ProgramSettings.FavoriteTemplateTitles.Contains(Title))
                               {
                                   ProgramSettings.FavoriteTemplateTitles.Add(Title);
                               }

                               // Add a copy of the file to the favorites list
                               if (_favorites?.TemplateFiles.All(x => x.Title != Title) == true)
                               {
                                   // The clone shares the TemplateFile, add-in and favorites group
                                   // but builds its own editors and watcher, so its option edits
                                   // change the same add-in option objects as this instance.
                                   var clone = Clone();
                                   _favorites.TemplateFiles.Add(clone);
                                   // Expanding selects the group's first template; selecting the
                                   // clone afterwards makes the clone the final selection.
                                   _favorites.IsExpanded = true;
                                   clone.IsSelected = true;
                               }
                           },
                           () => _favorites?.TemplateFiles.All(x => x.Title != Title) == true));
            }
        }

        public ICommand BackCommand
        {
            get
            {
                return _backCommand ?? (_backCommand = new RelayCommand(
                           () =>
                           {
                               BackCommanded?.Invoke(this, null);
                           }));
            }
        }

        public bool CanBeRestored
        {
            get
            {
                return _canBeRestored;
            }
            set
            {
                if (_canBeRestored != value)
                {
                    _canBeRestored = value;
                    RaisePropertyChanged(nameof(CanBeRestored));
                }
            }
        }

        public ICommand CustomizeCommand
        {
            get
            {
                return _customizeCommand ?? (_customizeCommand = new RelayCommand(
                           () =>
                           {
                               CustomizeCommanded?.Invoke(this, null);
                           }));
            }
        }

        /// <summary>
        /// Description, Thumbnail, Title and Type forward from File and are null only if File is
        /// null; FileWatcher_Changed re-notifies all four when it replaces File.
        /// </summary>
        public string Description
        {
            get
            {
                return File?.Description;
            }
        }

        public ICommand DoubleClickCommand
        {
            get
            {
                return _doubleClickCommand ?? (_doubleClickCommand = new RelayCommand(
                           () =>
                           {
                               // Options are saved before the event so handlers find the add-in
                               // and ProgramSettings already updated.
                               SaveOptions();
                               TemplateDoubleClicked?.Invoke(this, null);
                           }));
            }
        }

        public ICommand ExportTemplateCommand
        {
            get
            {
                return _exportTemplateCommand ?? (_exportTemplateCommand = new RelayCommand(
                           () =>
                           {
                               ExportCommanded?.Invoke(this, null);
                           }));
            }
        }

        /// <summary>
        /// Replaced as a whole by FileWatcher_Changed; the editors and add-in are not rebuilt when
        /// that happens.
        /// </summary>
        public TemplateFile File { get; private set; }

        /// <summary>
        /// Set only by RefreshHasNonDefaultTemplateSetting.
        /// </summary>
        public bool HasNonDefaultTemplateSetting
        {
            get
            {
                return _hasNonDefaultTemplateSetting;
            }
            set
            {
                if (_hasNonDefaultTemplateSetting != value)
                {
                    _hasNonDefaultTemplateSetting = value;
                    RaisePropertyChanged(nameof(HasNonDefaultTemplateSetting));
                }
            }
        }

        public bool IsFavorite
        {
            get
            {
                // Checks the group for this view model itself rather than for its title, unlike
                // the favorites commands.
                return _favorites.TemplateFiles.Contains(this);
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
                    // Raised only on becoming selected and after the property notification;
                    // deselecting raises nothing.
                    if (_isSelected)
                    {
                        SelectedChanged?.Invoke(this, null);
                    }
                }
            }
        }

        public ICommand NextCommand
        {
            get
            {
                return _nextCommand ?? (_nextCommand = new RelayCommand(
                           () =>
                           {
                               // Same save-then-notify order as DoubleClickCommand.
                               SaveOptions();
                               NextCommanded?.Invoke(this, null);
                           }));
            }
        }

        public ICommand RemoveFromFavoritesCommand
        {
            get
            {
                return _removeFromFavoritesCommand ?? (_removeFromFavoritesCommand = new RelayCommand(
                           () =>
                           {
                               // Settings are matched by title but the group by this view model's
                               // membership, so the two records are removed independently of each
                               // other.
                               if (ProgramSettings.FavoriteTemplateTitles.Contains(Title))
                               {
                                   ProgramSettings.FavoriteTemplateTitles.Remove(Title);
                               }

                               if (_favorites.TemplateFiles.Contains(this))
                               {
                                   _favorites.TemplateFiles.Remove(this);
                               }
                           }));
            }
        }

        public ICommand RemoveTemplateCommand
        {
            get
            {
                return _removeTemplateCommand ?? (_removeTemplateCommand = new RelayCommand(
                           () =>
                           {
                               RemoveCommanded?.Invoke(this, null);
                           }));
            }
        }

        public ICommand RestoreDefaultSettingsCommand
        {
            get
            {
                return _restoreDefaultSettingsCommand ?? (_restoreDefaultSettingsCommand = new RelayCommand(
                           () =>
                           {
                               // Only persistent options reset, the same ones SaveOptions stores
                               // and the flag counts; each reset that changes something raises
                               // Value, which recomputes HasNonDefaultTemplateSetting. Saved
                               // settings change only at the next save.
                               foreach (var option in Options.Where(x => x.IsPersistent))
                               {
                                   option.ResetValue();
                               }
                           }));
            }
        }

        public ICommand RestoreTemplateCommand
        {
            get
            {
                return _restoreTemplateCommand ?? (_restoreTemplateCommand = new RelayCommand(
                           () =>
                           {
                               RestoreCommanded?.Invoke(this, null);
                           }));
            }
        }

        public BitmapImage Thumbnail
        {
            get
            {
                return File?.Thumbnail;
            }
        }

        public string Title
        {
            get
            {
                return File?.Title;
            }
        }

        public string Type
        {
            get
            {
                return File?.Type;
            }
        }

        public override void Cleanup()
        {
            base.Cleanup();
            // After this, file changes no longer reload this view model.
            _fileWatcher.Changed -= FileWatcher_Changed;
        }

        public TemplateFileViewModel Clone()
        {
            // Builds a fresh instance instead of copying state: editors are recreated, saved
            // settings reloaded and a new watcher set up, while selection and filter flags start
            // cleared.
            return new TemplateFileViewModel(File, _addIn, _favorites);
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        [SuppressMessage("ReSharper", "UnusedMember.Local")]
        private void CreatedOption_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Value changes matter; IsDefaultValue, IsApplicable and other editor
            // notifications are ignored.
            if (e.PropertyName == "Value")
            {
                RefreshHasNonDefaultTemplateSetting();
            }
        }

        [SuppressMessage("ReSharper", "RedundantNameQualifier")]
        private TemplateOptionViewModelBase CreateOption(ITemplateOption templateOption)
        {
            // Reusing an existing editor means a repeated label gets one editor, bound to the
            // first option with that label.
            var optionViewModel = Options.FirstOrDefault(x => x.Label == templateOption.Label);
            if (optionViewModel == null)
            {
                // Type tests run in this order, and an is-test also matches subclasses, so a
                // subclass of an earlier type gets that type's editor; an option matching none
                // returns null and is not added.
                if (templateOption is global::Pribedex.PrintableCal.Common.TemplateOptionComboBox)
                {
                    optionViewModel = new TemplateOptionComboBoxViewModel((global::Pribedex.PrintableCal.Common.TemplateOptionComboBox)templateOption, this);
                }
                else if (templateOption is global::Pribedex.PrintableCal.Common.TemplateOptionMonthAndYear)
                {
                    optionViewModel = new TemplateOptionMonthAndYearViewModel((global::Pribedex.PrintableCal.Common.TemplateOptionMonthAndYear)templateOption, this);
                }
                else if (templateOption is global::Pribedex.PrintableCal.Common.TemplateOptionDate)
                {
                    optionViewModel = new TemplateOptionDateViewModel((global::Pribedex.PrintableCal.Common.TemplateOptionDate)templateOption, this);
                }
                else if (templateOption is global::Pribedex.PrintableCal.Common.TemplateOptionDateRange)
                {
                    optionViewModel = new TemplateOptionDateRangeViewModel((global::Pribedex.PrintableCal.Common.TemplateOptionDateRange)templateOption, this);
                }
                else if (templateOption is global::Pribedex.PrintableCal.Common.TemplateOptionTimeFormat)
                {
                    optionViewModel = new TemplateOptionTimeFormatViewModel((global::Pribedex.PrintableCal.Common.TemplateOptionTimeFormat)templateOption, this);
                }
                else if (templateOption is global::Pribedex.PrintableCal.Common.TemplateOptionTimeslots)
                {
                    optionViewModel = new TemplateOptionTimeslotsViewModel((global::Pribedex.PrintableCal.Common.TemplateOptionTimeslots)templateOption, this);
                }
                else if (templateOption is global::Pribedex.PrintableCal.Common.TemplateOptionNumericEditor)
                {
                    optionViewModel = new TemplateOptionNumericEditorViewModel((global::Pribedex.PrintableCal.Common.TemplateOptionNumericEditor)templateOption, this);
                }
                else if (templateOption is global::Pribedex.PrintableCal.Common.TemplateOptionCheckbox)
                {
                    optionViewModel = new TemplateOptionCheckboxViewModel((global::Pribedex.PrintableCal.Common.TemplateOptionCheckbox)templateOption, this);
                }
                else if (templateOption is global::Pribedex.PrintableCal.Common.TemplateOptionTextEditor)
                {
                    optionViewModel = new TemplateOptionTextEditorViewModel((global::Pribedex.PrintableCal.Common.TemplateOptionTextEditor)templateOption, this);
                }
                else if (templateOption is global::Pribedex.PrintableCal.Common.TemplateOptionImageSelector)
                {
                    optionViewModel = new TemplateOptionImageSelectorViewModel((global::Pribedex.PrintableCal.Common.TemplateOptionImageSelector)templateOption, this);
                }

                if (optionViewModel != null)
                {
                    Options.Add(optionViewModel);
                    // Subscribed only for newly added editors, so a reused one is never subscribed
                    // twice.
                    optionViewModel.PropertyChanged += CreatedOption_PropertyChanged;
                }
            }

            return optionViewModel;
        }

        /// <summary>
        /// Called by the FileSystemWatcher, by default on a thread-pool thread rather than the UI
        /// thread.
        /// </summary>
        private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                // A file that no longer exists, or that FileUtils.WaitForFileToUnlock does not
                // report unlocked, leaves File unchanged.
                if (System.IO.File.Exists(e.FullPath) && FileUtils.WaitForFileToUnlock(new FileInfo(e.FullPath), 10000))
                {
                    File = new TemplateFile(e.FullPath);
                    RaisePropertyChanged(() => File);
                    RaisePropertyChanged(nameof(Description));
                    RaisePropertyChanged(nameof(Thumbnail));
                    RaisePropertyChanged(nameof(Title));
                    RaisePropertyChanged(nameof(Type));
                }
            }
            catch (Exception ex)
            {
                // Any exception from the checks or from loading the new TemplateFile is shown to
                // the user instead of escaping the watcher callback.
                ex.ShowError();
            }
        }

        private void LoadOptions()
        {
            // Settings are keyed by the add-in's Style, so view models whose add-ins share a Style
            // read and write the same entry; with no entry, options keep their current values.
            var myTemplateSettings = ProgramSettings.TemplateSettings.FirstOrDefault(x => x.Style == _addIn.Style);
            if (myTemplateSettings != null)
            {
                var optionsCache = new Dictionary<string, ITemplateOption>();
                foreach (var option in _addIn.TemplateOptions)
                {
                    // The first option with a label is kept, the same one whose editor CreateOption reuses.
                    if (!optionsCache.ContainsKey(option.Label))
                        optionsCache.Add(option.Label, option);
                }

                // Saved labels with no matching option are skipped, and options with no saved
                // entry keep their value.
                foreach (var extendedOption in myTemplateSettings.ExtendedOptions)
                {
                    if (optionsCache.ContainsKey(extendedOption.Label))
                    {
                        // Stored values are byte arrays, turned back into objects by
                        // ByteArrayToObject, the counterpart of ObjectToByteArray in SaveOptions.
                        optionsCache[extendedOption.Label].Value = extendedOption.Value.ByteArrayToObject();
                    }
                }
            }
        }

        private void RefreshHasNonDefaultTemplateSetting()
        {
            // Example: with two persistent options, one at its default and one changed, the result
            // is true; non-persistent options never count.
            HasNonDefaultTemplateSetting = Options.Any(x => x.IsPersistent && !x.IsDefaultValue);
        }

        /// <summary>
        /// Copies each editor value into every add-in option with the same label, so a repeated
        /// label's options all take the one editor's value, then rewrites this style's settings
        /// entry.
        /// </summary>
        private void SaveOptions()
        {
            foreach (var option in _addIn.TemplateOptions)
            {
                var optionViewModel = Options.FirstOrDefault(x => x.Label == option.Label);
                if (optionViewModel != null)
                {
                    option.Value = optionViewModel.Value;
                }
            }

            // Takes the first entry for this Style, creating and registering one when none exists.
            TemplateSettings myTemplateSettings = null;
            foreach (var templateSettings in ProgramSettings.TemplateSettings)
            {
                if (templateSettings.Style == _addIn.Style)
                {
                    myTemplateSettings = templateSettings;
                    break;
                }
            }

            if (myTemplateSettings == null)
            {
                myTemplateSettings = new TemplateSettings
                {
                    Style = _addIn.Style
                };
                ProgramSettings.TemplateSettings.Add(myTemplateSettings);
            }

            // Cleared and rebuilt each save, so non-persistent options and labels the add-in no
            // longer has drop out.
            myTemplateSettings.ExtendedOptions.Clear();
            foreach (var option in _addIn.TemplateOptions)
            {
                if (option.IsPersistent)
                {
                    var extendedOption = new ExtendedOption
                    {
                        Label = option.Label,
                        Value = option.Value.ObjectToByteArray()
                    };
                    myTemplateSettings.ExtendedOptions.Add(extendedOption);
                }
            }

            // Replaced from the add-in's WordOptions on each save; nothing here edits these
            // values.
            myTemplateSettings.OutputOptions = new OutputOptions
            {
                AutoFitToPageWidth = _addIn.WordOptions.AutoFitToPageWidth,
                CellPaddingBottomPts = _addIn.WordOptions.CellPaddingBottomPts,
                CellPaddingLeftPts = _addIn.WordOptions.CellPaddingLeftPts,
                CellPaddingRightPts = _addIn.WordOptions.CellPaddingRightPts,
                CellPaddingTopPts = _addIn.WordOptions.CellPaddingTopPts,
                IsOrientationPortrait = _addIn.WordOptions.IsOrientationPortrait,
                PageMarginBottomPts = _addIn.WordOptions.PageMarginBottomPts,
                PageMarginLeftPts = _addIn.WordOptions.PageMarginLeftPts,
                PageMarginRightPts = _addIn.WordOptions.PageMarginRightPts,
                PageMarginTopPts = _addIn.WordOptions.PageMarginTopPts
            };
        }
    }
}
