/*
 * Backs a save-as-template dialog. It lists existing template files whose type matches an
 * available template style, preselects the current template, and offers a sorted list of every
 * style. Picking a file copies its style and description into the editable fields. The save
 * command stores the export-to-file preference only when it has changed, then raises SaveCommanded
 * so the owner can do the actual save. The command can run only once a name and a style are set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class SaveAsTemplateViewModel : BaseViewModel
    {
        private bool _isExportToFileChecked;
        /// <summary>
        /// Created on first access of SaveCommand and reused afterwards.
        /// </summary>
        private ICommand _saveCommand = null;
        private TemplateFileViewModel _selectedTemplateFile;
        private string _selectedTemplateStyle;
        private string _templateDescription;
        private string _templateName;
        private BitmapImage _templateThumbnail;

        public SaveAsTemplateViewModel(IEnumerable<Lazy<ITemplate, ITemplateType>> templates, ProgramSettings settings,
            TemplateFile currentTemplate)
        {
            ProgramSettings = settings;
            IsExportToFileChecked = settings.ExportTemplateWhenSaved;
            // The templates are enumerated once into a list, because the list is searched once per
            // file and then walked again to build the styles.
            var templateTypes = templates.ToList();
            var templateFiles = DataUtils.GetTemplateFiles();
            foreach (var templateFile in templateFiles)
            {
                // Files whose type matches no template style are skipped. The first match's Lazy
                // Value is read, which creates that template instance if it does not exist yet.
                var template =
                    templateTypes.FirstOrDefault(t => t.Metadata.Style == templateFile.Type)
                        ?.Value;
                if (template == null) continue;
                var templateViewModel = new TemplateFileViewModel(templateFile, template);
                TemplateFiles.Add(templateViewModel);
            }

            if (currentTemplate != null)
            {
                // The match is by file name; if none matches, the selection and thumbnail stay
                // null. A successful match also fills in the style and description through the
                // SelectedTemplateFile setter.
                SelectedTemplateFile = TemplateFiles.FirstOrDefault(x => x.File.Filename == currentTemplate.Filename);
                TemplateThumbnail = SelectedTemplateFile?.Thumbnail;
            }

            // Styles come from the templates, not the files, so a style with no saved file still
            // appears. Duplicates are kept, and the list is sorted with the default string
            // comparer.
            var styles = new List<string>();
            foreach (var template in templateTypes)
            {
                styles.Add(template.Metadata.Style);
            }
            styles.Sort();
            foreach (var style in styles)
            {
                TemplateStyles.Add(style);
            }
        }

        public ObservableCollection<TemplateFileViewModel> TemplateFiles { get; } =
            new ObservableCollection<TemplateFileViewModel>();

        public event EventHandler SaveCommanded;

        public bool IsExportToFileChecked
        {
            get => _isExportToFileChecked;
            set
            {
                if (_isExportToFileChecked == value) return;
                _isExportToFileChecked = value;
                RaisePropertyChanged(nameof(IsExportToFileChecked));
            }
        }

        /// <summary>
        /// The command is built once. Its can-execute check requires both TemplateName and
        /// SelectedTemplateStyle to be non-empty.
        /// </summary>
        public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new RelayCommand(() =>
        {
            // Settings are written only when the checkbox differs from the stored preference,
            // which avoids a save on every click.
            if (ProgramSettings.ExportTemplateWhenSaved != IsExportToFileChecked)
            {
                ProgramSettings.ExportTemplateWhenSaved = IsExportToFileChecked;
                ProgramSettings.Save();
            }

            // The event is raised with null arguments, so handlers must not rely on e.
            SaveCommanded?.Invoke(this, null);
        }, () => !string.IsNullOrEmpty(TemplateName) && !string.IsNullOrEmpty(SelectedTemplateStyle)));

        public TemplateFileViewModel SelectedTemplateFile
        {
            get => _selectedTemplateFile;
            set
            {
                if (ReferenceEquals(_selectedTemplateFile, value) == false)
                {
                    _selectedTemplateFile = value;
                    RaisePropertyChanged("SelectedTemplateFile");
                    // Clearing the selection leaves the previous style and description in place.
                    if (_selectedTemplateFile != null)
                    {
                        SelectedTemplateStyle = _selectedTemplateFile.Type;
                        TemplateDescription = _selectedTemplateFile.Description;
                    }
                }
            }
        }

        public ObservableCollection<string> TemplateStyles { get; } = new ObservableCollection<string>();

        public string SelectedTemplateStyle
        {
            get => _selectedTemplateStyle;
            set
            {
                if (_selectedTemplateStyle == value) return;
                _selectedTemplateStyle = value;
                RaisePropertyChanged(nameof(SelectedTemplateStyle));
            }
        }

        public string TemplateDescription
        {
            get => _templateDescription;
            set
            {
                if (_templateDescription == value) return;
                _templateDescription = value;
                RaisePropertyChanged(nameof(TemplateDescription));
            }
        }

        public string TemplateName
        {
            get => _templateName;
            set
            {
                if (_templateName == value) return;
                _templateName = value;
                RaisePropertyChanged(nameof(TemplateName));
            }
        }

        public BitmapImage TemplateThumbnail
        {
            get => _templateThumbnail;
            set
            {
                if (ReferenceEquals(_templateThumbnail, value) == false)
                {
                    _templateThumbnail = value;
                    RaisePropertyChanged("TemplateThumbnail");
                }
            }
        }
    }
}
