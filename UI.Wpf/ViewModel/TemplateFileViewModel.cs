/*
 * Presents one template file and the editable options of the template add-in that goes with it.
 * The constructor wraps each add-in option in an option view model, one per distinct label, and
 * applies the saved values from ProgramSettings to the add-in's option objects. It then works out
 * which options apply given the values they depend on. Those option view models read and write the
 * same add-in option objects, so SaveOptions only has to write the persistent ones back into the
 * ProgramSettings entry keyed by the add-in's Style. Most commands just raise an event for the
 * owner to handle, but Next and DoubleClick save the options first. A file that lives in the
 * user-defined template folder is watched and reloaded when it changes on disk.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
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
        /// Source of the wrapped options; its Style is the key that links this template to its
        /// saved entry in ProgramSettings.TemplateSettings.
        /// </summary>
        private readonly ITemplate _addIn;
        /// <summary>
        /// Only started for files in the user-defined template folder, and its handler is removed
        /// again in Cleanup.
        /// </summary>
        private readonly FileSystemWatcher _fileWatcher = new FileSystemWatcher();

        private ICommand _addToFavoritesCommand;
        private ICommand _backCommand;
        private bool _canBeRestored;
        private ICommand _customizeCommand;
        private ICommand _doubleClickCommand;
        private ICommand _exportTemplateCommand;
        /// <summary>
        /// The shared favorites group. Clone passes the same instance on, so every copy adds to and
        /// checks one list. It may be null, in which case AddToFavoritesCommand cannot execute.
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

        public TemplateFileViewModel(TemplateFile templateData, ITemplate addIn, TemplateStyleViewModel favorites)
        {
            _addIn = addIn;
            _favorites = favorites;
            File = templateData;

            // An option whose label is already in Options gets no view model of its own, and
            // neither does an option type that CreateOption does not handle.
            foreach (var templateOption in _addIn.TemplateOptions)
            {
                CreateOption(templateOption);
            }
   
            // This writes into the add-in's option objects, which the new view models read
            // through, so nothing has to be copied into Options afterwards.
            LoadOptions();

            // This must run after every option exists and has its loaded value, because each call
            // scans the whole Options list by label to set IsApplicable on the options that depend
            // on it.
            foreach (var templateOption in Options)
            {
                templateOption.RefreshDependentControls();
            }

            var fi = new FileInfo(File.Filename);
            // A user-defined file can be restored only when a file with the same name exists at
            // the top level of the default template folder.
            if (fi.DirectoryName == FileUtils.TemplatePathUserDefined)
            {
                var di = new DirectoryInfo(FileUtils.TemplatePathDefault);
                var fis = di.GetFiles(fi.Name, SearchOption.TopDirectoryOnly);
                CanBeRestored = fis.Length != 0;
                // The watcher covers only this one file name in the user folder;
                // FileWatcher_Changed reloads File when it changes.
                _fileWatcher.Path = FileUtils.TemplatePathUserDefined;
                _fileWatcher.Filter = fi.Name;
                _fileWatcher.EnableRaisingEvents = true;
                _fileWatcher.Changed += FileWatcher_Changed;
            }

            // This sets the initial value; after that, CreatedOption_PropertyChanged keeps it
            // current whenever an option's Value changes.
            RefreshHasNonDefaultTemplateSetting();
        }

        /// <summary>
        /// This and the other events below are raised with null event arguments.
        /// </summary>
        public event EventHandler BackCommanded;

        public event EventHandler CustomizeCommanded;

        public event EventHandler ExportCommanded;

        public event EventHandler NextCommanded;

        public event EventHandler RemoveCommanded;

        public event EventHandler RestoreCommanded;

        public event EventHandler SelectedChanged;

        public event EventHandler TemplateDoubleClicked;

        public ObservableCollection<TemplateOptionViewModelBase> Options { get; } = new ObservableCollection<TemplateOptionViewModelBase>();

        /// <summary>
        /// Records the title in the persisted favorites, then adds a clone rather than this
        /// instance to the favorites group. Setting IsExpanded selects the group's first entry, and
        /// selecting the clone after that leaves the clone selected. CanExecute is false when
        /// favorites is null or already holds an entry with this title.
        /// </summary>
        public ICommand AddToFavoritesCommand => _addToFavoritesCommand ?? (_addToFavoritesCommand = new RelayCommand(() =>
                                                {
                                                    if (!ProgramSettings.FavoriteTemplateTitles.Contains(Title))
                                                    {
                                                        ProgramSettings.FavoriteTemplateTitles.Add(Title);
                                                    }

                                                    // A null favorites group makes the ?? yield false,
                                                    // so only the title list in ProgramSettings is
                                                    // updated.
                                                    if (_favorites?.TemplateFiles.All(x => x.Title != Title) ?? false)
                                                    {
                                                        var cloned = Clone();
                                                        _favorites.TemplateFiles.Add(cloned);
                                                        _favorites.IsExpanded = true;
                                                        cloned.IsSelected = true;
                                                    }
                                                }, () => _favorites?.TemplateFiles.All(x => x.Title != Title) ?? false));

        public ICommand BackCommand => _backCommand ?? (_backCommand = new RelayCommand(() =>
                                                                       {
                                                                           BackCommanded?.Invoke(this, null);
                                                                       }));

        public bool CanBeRestored
        {
            get { return _canBeRestored; }
            set
            {
                if (value != _canBeRestored)
                {
                    _canBeRestored = value;
                    RaisePropertyChanged("CanBeRestored");
                }
            }
        }

        public ICommand CustomizeCommand => _customizeCommand ?? (_customizeCommand = new RelayCommand(() =>
                                                                                      {
                                                                                          CustomizeCommanded?.Invoke(this, null);
                                                                                      }));

        public string Description => File?.Description;

        /// <summary>
        /// Saving before the event means its handlers see the current option values in
        /// ProgramSettings.
        /// </summary>
        public ICommand DoubleClickCommand => _doubleClickCommand ?? (_doubleClickCommand = new RelayCommand(() =>
                                                                                            {
                                                                                                SaveOptions();
                                                                                                TemplateDoubleClicked?.Invoke(this, null);
                                                                                            }));

        public ICommand ExportTemplateCommand => _exportTemplateCommand ?? (_exportTemplateCommand = new RelayCommand(() =>
                                                                                                     {
                                                                                                         ExportCommanded?.Invoke(this, null);
                                                                                                     }));

        public TemplateFile File { get; private set; }

        public bool HasNonDefaultTemplateSetting
        {
            get { return _hasNonDefaultTemplateSetting; }
            set
            {
                if (_hasNonDefaultTemplateSetting != value)
                {
                    _hasNonDefaultTemplateSetting = value;
                    RaisePropertyChanged("HasNonDefaultTemplateSetting");
                }
            }
        }

        /// <summary>
        /// This is a reference check, so it is true for the clone in the favorites group and false
        /// for the original entry it was cloned from.
        /// </summary>
        public bool IsFavorite => _favorites.TemplateFiles.Contains(this);

        public bool IsFiltered
        {
            get { return _isFiltered; }
            set
            {
                if (_isFiltered != value)
                {
                    _isFiltered = value;
                    RaisePropertyChanged("IsFiltered");
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                    // SelectedChanged is raised only when the item becomes selected, not when it
                    // is deselected.
                    if (_isSelected) SelectedChanged?.Invoke(this, null);
                }
            }
        }

        public ICommand NextCommand => _nextCommand ?? (_nextCommand = new RelayCommand(() =>
                                                                       {
                                                                           // Options are saved before NextCommanded for the
                                                                           // same reason as in DoubleClickCommand.
                                                                           SaveOptions();
                                                                           NextCommanded?.Invoke(this, null);
                                                                       }));

        /// <summary>
        /// Removes this instance by reference. Run on an original whose clone sits in favorites, it
        /// drops only the title from ProgramSettings and leaves the clone in the group.
        /// </summary>
        public ICommand RemoveFromFavoritesCommand => _removeFromFavoritesCommand ?? (_removeFromFavoritesCommand = new RelayCommand(() =>
                                                                                                                     {
                                                                                                                         if (ProgramSettings.FavoriteTemplateTitles.Contains(Title))
                                                                                                                         {
                                                                                                                             ProgramSettings.FavoriteTemplateTitles.Remove(Title);
                                                                                                                         }
                                                                                                                         if (_favorites.TemplateFiles.Contains(this))
                                                                                                                         {
                                                                                                                             _favorites.TemplateFiles.Remove(this);
                                                                                                                         }
                                                                                                                     }));

        public ICommand RemoveTemplateCommand => _removeTemplateCommand ?? (_removeTemplateCommand = new RelayCommand(() =>
                                                                                                      {
                                                                                                          RemoveCommanded?.Invoke(this, null);
                                                                                                      }));

        public ICommand RestoreDefaultSettingsCommand => _restoreDefaultSettingsCommand ?? (_restoreDefaultSettingsCommand = new RelayCommand(() =>
                                                                                                                                              {
                                                                                                                                                  // Only persistent options are reset, and each reset
                                                                                                                                                  // does nothing if the option is already at its
                                                                                                                                                  // default. Each reset raises Value, which refreshes
                                                                                                                                                  // HasNonDefaultTemplateSetting through
                                                                                                                                                  // CreatedOption_PropertyChanged.
                                                                                                                                                  foreach (var persistentOption in Options.Where(x => x.IsPersistent))
                                                                                                                                                  {
                                                                                                                                                      persistentOption.ResetValue();
                                                                                                                                                  }
                                                                                                                                              }));

        public ICommand RestoreTemplateCommand => _restoreTemplateCommand ?? (_restoreTemplateCommand = new RelayCommand(() =>
                                                                                                         {
                                                                                                             RestoreCommanded?.Invoke(this, null);
                                                                                                         }));

        public BitmapImage Thumbnail => File?.Thumbnail;

        public string Title => File?.Title;

        public string Type => File?.Type;

        public override void Cleanup()
        {
            base.Cleanup();
            // Detaching the handler stops watcher events from reloading File on this instance.
            _fileWatcher.Changed -= FileWatcher_Changed;
        }

        /// <summary>
        /// The clone wraps the same add-in option objects, so its option values are shared with
        /// this instance. Its constructor also applies the saved settings to those objects again
        /// and sets up its own file watcher.
        /// </summary>
        public TemplateFileViewModel Clone()
        {
            return new TemplateFileViewModel(File, _addIn, _favorites);
        }

        private void CreatedOption_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes to Value can alter the default state; other property changes from the
            // option are ignored.
            if (e.PropertyName == "Value")
            {
                RefreshHasNonDefaultTemplateSetting();
            }
        }

        /// <summary>
        /// If a view model with the same label already exists, it is returned unchanged. Otherwise
        /// the first case whose type matches builds a typed view model. Unmatched types leave
        /// returnValue null, and null is returned without anything being added.
        /// </summary>
        private TemplateOptionViewModelBase CreateOption(ITemplateOption templateOption)
        {
            var returnValue = Options.FirstOrDefault(x => x.Label == templateOption.Label);
            
            if (returnValue == null)
            {
                switch (templateOption)
                {
                    case TemplateOptionComboBox _:
                        returnValue = new TemplateOptionComboBoxViewModel((TemplateOptionComboBox) templateOption, this);
                        break;

                    case TemplateOptionMonthAndYear _:
                        returnValue = new TemplateOptionMonthAndYearViewModel((TemplateOptionMonthAndYear) templateOption, this);
                        break;

                    case TemplateOptionDate _:
                        returnValue = new TemplateOptionDateViewModel((TemplateOptionDate) templateOption, this);
                        break;

                    case TemplateOptionDateRange _:
                        returnValue = new TemplateOptionDateRangeViewModel((TemplateOptionDateRange) templateOption, this);
                        break;

                    case TemplateOptionTimeFormat _:
                        returnValue = new TemplateOptionTimeFormatViewModel((TemplateOptionTimeFormat) templateOption, this);
                        break;

                    case TemplateOptionTimeslots _:
                        returnValue = new TemplateOptionTimeslotsViewModel((TemplateOptionTimeslots) templateOption, this);
                        break;

                    case TemplateOptionNumericEditor _:
                        returnValue = new TemplateOptionNumericEditorViewModel((TemplateOptionNumericEditor) templateOption, this);
                        break;

                    case TemplateOptionCheckbox _:
                        returnValue = new TemplateOptionCheckboxViewModel((TemplateOptionCheckbox) templateOption, this);
                        break;

                    case TemplateOptionTextEditor _:
                        returnValue = new TemplateOptionTextEditorViewModel((TemplateOptionTextEditor) templateOption, this);
                        break;

                    case TemplateOptionImageSelector _:
                        returnValue = new TemplateOptionImageSelectorViewModel((TemplateOptionImageSelector)templateOption, this);
                        break;
                }

                if (returnValue != null)
                {
                    // Only newly created view models are subscribed, so each one gets its handler
                    // once.
                    Options.Add(returnValue);
                    returnValue.PropertyChanged += CreatedOption_PropertyChanged;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// FileSystemWatcher raises this on a worker thread. A deleted file, or one that stays
        /// locked past the wait limit, is skipped. The Options are not rebuilt; only the file data
        /// is reloaded.
        /// </summary>
        private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (System.IO.File.Exists(e.FullPath) && FileUtils.WaitForFileToUnlock(new FileInfo(e.FullPath), 10000))
                {
                    // The whole TemplateFile is replaced, and the properties that forward to File
                    // are announced so their bindings re-read it.
                    File = new TemplateFile(e.FullPath);
                    RaisePropertyChanged(() => File);
                    RaisePropertyChanged(() => Description);
                    RaisePropertyChanged(() => Thumbnail);
                    RaisePropertyChanged(() => Title);
                    RaisePropertyChanged(() => Type);
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading or parsing the changed file is shown through FormError
                // rather than thrown from the watcher's event.
                FormError.ShowError(ex);
            }
        }

        /// <summary>
        /// Saved values are matched by label. Unknown saved labels are ignored, and options with no
        /// saved value keep their current value. Of options sharing a label, the first is kept, as in
        /// CreateOption.
        /// </summary>
        private void LoadOptions()
        {
            // Only the first settings entry for this Style is used. With no entry, the options
            // keep the values the add-in gave them.
            var templateSettings = ProgramSettings.TemplateSettings.FirstOrDefault(x => x.Style == _addIn.Style);
            
            if (null != templateSettings)
            {
                var tempOptHash = new System.Collections.Generic.Dictionary<string, ITemplateOption>();

                foreach (var templateOption in _addIn.TemplateOptions)
                {
                    if (!tempOptHash.ContainsKey(templateOption.Label))
                        tempOptHash.Add(templateOption.Label, templateOption);
                }

                foreach (var option in templateSettings.ExtendedOptions)
                {
                    if (tempOptHash.ContainsKey(option.Label))
                    {
                        // Saved values are stored as serialized byte arrays and are turned back
                        // into objects here.
                        tempOptHash[option.Label].Value = DataUtils.ByteArrayToObject(option.Value);
                    }
                }
            }
        }

        private void RefreshHasNonDefaultTemplateSetting()
        {
            // Non-persistent options never count, so resetting the persistent ones through
            // RestoreDefaultSettingsCommand brings this back to false.
            HasNonDefaultTemplateSetting = Options.Any(x => x.IsPersistent && !x.IsDefaultValue);
        }

        private void SaveOptions()
        {
            // For the option a view model wraps, this writes its own value back. A later option
            // that shares a label receives the value of the first option with that label.
            foreach (var option in _addIn.TemplateOptions.ToList())
            {
                var viewOption = Options.FirstOrDefault(x => x.Label == option.Label);

                if (viewOption != null) option.Value = viewOption.Value;
            }

            TemplateSettings storeTemplateSetting = null;

            // The first entry for this Style is reused, and one is created and added only when
            // none exists.
            foreach (var templateSetting in ProgramSettings.TemplateSettings)
            {
                if (templateSetting.Style == _addIn.Style)
                {
                    storeTemplateSetting = templateSetting;
                    break;
                }
            }

            if (null == storeTemplateSetting)
            {
                storeTemplateSetting = new TemplateSettings {Style = _addIn.Style};
                ProgramSettings.TemplateSettings.Add(storeTemplateSetting);
            }

            // The list is rebuilt from scratch, so labels that are no longer present or persistent
            // drop out of the saved settings.
            storeTemplateSetting.ExtendedOptions.Clear();

            // Every persistent option is written, including options whose values are at their
            // defaults and options that share a label.
            foreach (var option in _addIn.TemplateOptions)
            {
                if (option.IsPersistent)
                {
                    ExtendedOption extendedOption = new ExtendedOption
                    {
                        Label = option.Label,
                        Value = DataUtils.ObjectToByteArray(option.Value)
                    };
                    storeTemplateSetting.ExtendedOptions.Add(extendedOption);
                }
            }
        }
    }
}
