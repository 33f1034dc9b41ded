/*
 * Drives the create-calendar step. It fills the paper-size list, restores the previous format,
 * paper size and target document from ProgramSettings, and writes each later change straight back
 * to ProgramSettings. AddInType, fixed at construction, decides whether the paper size and paste
 * format can be chosen; for Word, the paper-size choice follows the new-document option. The Next
 * command raises NextCommanded once a template file is selected.
 */
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class CreateCalendarViewModel : BaseSelectableTemplateViewModel
    {
        #region Fields

        private bool _canSelectFormat;
        private bool _canSelectPaperSize;
        private bool _generateInCurrentDocument;
        private bool _generateInNewDocument;
        private ICommand _nextCommand;
        private PasteFormatViewModel _selectedFormat;
        private PaperInfo _selectedPageSize;

        #endregion

        public CreateCalendarViewModel(IEnumerable<Lazy<ITemplate, ITemplateType>> templateAddIns, IList<TemplateFile> templateFiles,
            AddInType addInType) : base(templateAddIns, templateFiles)
        {
            foreach (var pageSize in PaperSizes.All)
            {
                PageSizes.Add(pageSize);
            }

            // Looks up the saved paper size among the known sizes.
            var savedPageSize = PaperSizes.Get(ProgramSettings.PaperSize);

            // Restores the saved paste format by matching its type. If none matches, the selection
            // stays null and the setter writes nothing back.
            SelectedFormat = Formats.FirstOrDefault(x => x.Format == ProgramSettings.PasteFormatType);

            SelectedPageSize = savedPageSize;

            // Both flags come from the one saved setting, so they start as opposites. These
            // setters run before AddInType is assigned, so their Word-specific check cannot set
            // the paper-size flag yet.
            GenerateInCurrentDocument = ProgramSettings.TargetCurrent;
            GenerateInNewDocument = !ProgramSettings.TargetCurrent;
            AddInType = addInType;

            // Paper size can be chosen unless the add-in is ActiveX, and for Word only when
            // generating a new document. Format can be chosen only for ActiveX or Word. For
            // example, Word with the current document as target gives no paper-size choice but
            // allows a format choice.
            CanSelectPaperSize = AddInType != AddInType.ActiveX && (AddInType != AddInType.Word || GenerateInNewDocument);
            CanSelectFormat = (AddInType == AddInType.ActiveX || AddInType == AddInType.Word);
        }

        public event EventHandler NextCommanded;

        #region Properties

        public AddInType AddInType { get; }

        public bool CanSelectFormat
        {
            get => _canSelectFormat;
            set
            {
                if (_canSelectFormat == value) return;
                _canSelectFormat = value;
                RaisePropertyChanged(nameof(CanSelectFormat));
            }
        }

        public bool CanSelectPaperSize
        {
            get => _canSelectPaperSize;
            set
            {
                if (_canSelectPaperSize == value) return;
                _canSelectPaperSize = value;
                RaisePropertyChanged(nameof(CanSelectPaperSize));
            }
        }

        public bool GenerateInCurrentDocument
        {
            get => _generateInCurrentDocument;
            set
            {
                if (_generateInCurrentDocument == value) return;
                _generateInCurrentDocument = value;
                // Writes TargetCurrent directly and leaves GenerateInNewDocument unchanged;
                // whichever of the two setters runs last decides the saved target.
                ProgramSettings.TargetCurrent = value;
                RaisePropertyChanged(nameof(GenerateInCurrentDocument));

                if (AddInType == AddInType.Word)
                    CanSelectPaperSize = !value; // Can only select paper size for new documents
            }
        }

        public bool GenerateInNewDocument
        {
            get => _generateInNewDocument;
            set
            {
                if (_generateInNewDocument == value) return;
                _generateInNewDocument = value;
                ProgramSettings.TargetCurrent = !value;
                RaisePropertyChanged(nameof(GenerateInNewDocument));

                if (AddInType == AddInType.Word)
                    CanSelectPaperSize = value;
            }
        }

        public ICommand NextCommand
        {
            get
            {
                // Raises NextCommanded with null args and is enabled only while a template file is
                // selected.
                return _nextCommand ?? (_nextCommand = new RelayCommand(() => NextCommanded?.Invoke(this, null),
                    () => SelectedTemplateFile != null));
            }
        }

        public PasteFormatViewModel SelectedFormat
        {
            get => _selectedFormat;
            set
            {
                if (_selectedFormat == value) return;
                _selectedFormat = value;
                // Clearing the selection to null leaves the saved setting as it was.
                if (_selectedFormat != null)
                    ProgramSettings.PasteFormatType = SelectedFormat.Format;
                RaisePropertyChanged(nameof(SelectedFormat));
            }
        }

        public PaperInfo SelectedPageSize
        {
            get => _selectedPageSize;
            set
            {
                if (_selectedPageSize == value) return;
                _selectedPageSize = value;
                // Stores only the paper type from the selected size.
                if (_selectedPageSize != null)
                    ProgramSettings.PaperSize = _selectedPageSize.Type;
                RaisePropertyChanged(nameof(SelectedPageSize));
            }
        }

        /// <summary>
        /// Fixed list of four formats, in the order shown in the view.
        /// </summary>
        public ObservableCollection<PasteFormatViewModel> Formats { get; } =
            new ObservableCollection<PasteFormatViewModel>(new[]
            {
                new PasteFormatViewModel(PasteFormatType.Excel),
                new PasteFormatViewModel(PasteFormatType.RTF),
                new PasteFormatViewModel(PasteFormatType.Image),
                new PasteFormatViewModel(PasteFormatType.Html)
            });

        public ObservableCollection<PaperInfo> PageSizes { get; } = new ObservableCollection<PaperInfo>();

        #endregion
    }
}
