namespace UI.Wpf.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using Pribedex.PrintableCal.Data;
    using Pribedex.PrintableCal.Data.Utilities;
    using Pribedex.PrintableCal.Interfaces;
    /// <summary>
    ///     Class CreateCalendarViewModel.
    /// </summary>
    /// <seealso cref="UI.Wpf.ViewModel.BaseSelectableTemplateViewModel" />
    public class CreateCalendarViewModel : BaseSelectableTemplateViewModel
    {
        /// <summary>
        ///     Indicates whether a format can be selected.
        /// </summary>
        private bool _canSelectFormat;

        /// <summary>
        ///     Indicates whether a paper size can be selected.
        /// </summary>
        private bool _canSelectPaperSize;

        /// <summary>
        ///     Flag indicating whether we generate in current document.
        /// </summary>
        private bool _generateInCurrentDocument;

        /// <summary>
        ///     Flag indicating whether we generate in new document.
        /// </summary>
        private bool _generateInNewDocument;

        /// <summary>
        ///     The next command
        /// </summary>
        private ICommand _nextCommand;

        /// <summary>
        ///     The selected format
        /// </summary>
        private PasteFormatViewModel _selectedFormat;

        /// <summary>
        ///     The selected page size
        /// </summary>
        private PaperInfo _selectedPageSize;

        /// <summary>
        ///     Initializes a new instance of the <see cref="CreateCalendarViewModel" /> class.
        /// </summary>
        /// <param name="templateAddIns">The template add ins.</param>
        /// <param name="templateFiles">The template files.</param>
        /// <param name="addInType">Type of the add in.</param>
        public CreateCalendarViewModel(IEnumerable<Lazy<ITemplate, ITemplateType>> templateAddIns,
            IList<TemplateFile> templateFiles, AddInType addInType)
            : base(templateAddIns, templateFiles)
        {
            // Page sizes are filled before the saved settings are applied.
            foreach (var paperSize in PaperSizes.All)
            {
                PageSizes.Add(paperSize);
            }

            var pageSize = PaperSizes.Get(BaseViewModel.ProgramSettings.PaperSize);

            // Set to default to what is specified in the program settings.
            SelectedFormat = Formats.FirstOrDefault(x => x.Format == BaseViewModel.ProgramSettings.PasteFormatType);
            // Each setter writes its value back to ProgramSettings. If no format matches the saved
            // type, SelectedFormat stays null and the stored format is not overwritten.
            SelectedPageSize = pageSize;
            // The two flags are set as an opposite pair from TargetCurrent. AddInType is assigned
            // only after them, so the paper size rule is set explicitly below.
            GenerateInCurrentDocument = BaseViewModel.ProgramSettings.TargetCurrent;
            GenerateInNewDocument = !BaseViewModel.ProgramSettings.TargetCurrent;

            // Set up add-ins for pasting data.
            AddInType = addInType;
            // Never selectable for Excel. For Print, selectable only when generating into a new
            // document; for example, Print with TargetCurrent true gives false. Other add-in types
            // always allow it.
            CanSelectPaperSize = AddInType != AddInType.Excel &&
                                 (AddInType != AddInType.Print || GenerateInNewDocument);

            // Format only accessible when pasting into excel select.
            CanSelectFormat = AddInType == AddInType.Excel || AddInType == AddInType.Print;
        }

        /// <summary>
        ///     Occurs when [next commanded].
        /// </summary>
        public event EventHandler NextCommanded;

        /// <summary>
        ///     Gets the type of the add in.
        /// </summary>
        /// <value>The type of the add in.</value>
        public AddInType AddInType { get; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance can select format.
        /// </summary>
        /// <value><c>true</c> if this instance can select format; otherwise, <c>false</c>.</value>
        public bool CanSelectFormat
        {
            get => _canSelectFormat;
			set
            {
                if (_canSelectFormat != value)
                {
                    _canSelectFormat = value;
                    RaisePropertyChanged("CanSelectFormat");
                }
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance can select paper size.
        /// </summary>
        /// <value><c>true</c> if this instance can select paper size; otherwise, <c>false</c>.</value>
        public bool CanSelectPaperSize
        {
            get => _canSelectPaperSize;
			set
            {
                if (_canSelectPaperSize != value)
                {
                    _canSelectPaperSize = value;
                    RaisePropertyChanged("CanSelectPaperSize");
                }
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [generate in current document].
        /// </summary>
        /// <value><c>true</c> if [generate in current document]; otherwise, <c>false</c>.</value>
        public bool GenerateInCurrentDocument
        {
            get => _generateInCurrentDocument;
			set
            {
                if (_generateInCurrentDocument != value)
                {
                    _generateInCurrentDocument = value;
                    // TargetCurrent follows whichever target flag changed last. This setter leaves
                    // GenerateInNewDocument as it is.
                    CreateCalendarViewModel.ProgramSettings.TargetCurrent = value;
                    RaisePropertyChanged("GenerateInCurrentDocument");

                    // Can the paper size be selected now?
                    if (AddInType == AddInType.Print)
                    {
                        // For Print, paper size is selectable only when not generating into the
                        // current document.
                        CanSelectPaperSize = value == false;
                    }
                }
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether [generate in new document].
        /// </summary>
        /// <value><c>true</c> if [generate in new document]; otherwise, <c>false</c>.</value>
        public bool GenerateInNewDocument
        {
            get => _generateInNewDocument;
			set
            {
                if (_generateInNewDocument != value)
                {
                    _generateInNewDocument = value;
                    // Stores the inverse, so a new document means TargetCurrent false.
                    CreateCalendarViewModel.ProgramSettings.TargetCurrent = value == false;
                    RaisePropertyChanged("GenerateInNewDocument");

                    // Can the paper size be selected now?
                    if (AddInType == AddInType.Print)
                    {
                        CanSelectPaperSize = value;
                    }
                }
            }
        }

        /// <summary>
        ///     Gets the next command.
        /// </summary>
        /// <value>The next command.</value>
        public ICommand NextCommand
        {
            get
            {
                // Enabled only once a template file is selected. It raises NextCommanded with null
                // event args.
                return _nextCommand ?? (_nextCommand = new RelayCommand(() => { NextCommanded?.Invoke(this, null); },
                           () => SelectedTemplateFile != null));
            }
        }


        /// <summary>
        ///     Gets the formats.
        /// </summary>
        /// <value>The formats.</value>
        public ObservableCollection<PasteFormatViewModel> Formats { get; } =
            new ObservableCollection<PasteFormatViewModel>
            {
                new PasteFormatViewModel(PasteFormatType.ExcelWorksheetObject),
                new PasteFormatViewModel(PasteFormatType.FormattedText),
                new PasteFormatViewModel(PasteFormatType.Picture),
                new PasteFormatViewModel(PasteFormatType.Html)
            };

        /// <summary>
        ///     Gets the page sizes.
        /// </summary>
        /// <value>The page sizes.</value>
        public ObservableCollection<PaperInfo> PageSizes { get; } = new ObservableCollection<PaperInfo>();

        /// <summary>
        ///     Gets or sets the selected format.
        /// </summary>
        /// <value>The selected format.</value>
        public PasteFormatViewModel SelectedFormat
        {
            get => _selectedFormat;
			set
            {
                if (_selectedFormat != value)
                {
                    _selectedFormat = value;
                    if (_selectedFormat != null)
                    {
                        // A non-null choice is saved to ProgramSettings at once. Clearing the
                        // selection keeps the stored format.
                        CreateCalendarViewModel.ProgramSettings.PasteFormatType = SelectedFormat.Format;
                    }

                    RaisePropertyChanged("SelectedFormat");
                }
            }
        }

        /// <summary>
        ///     Gets or sets the size of the selected page.
        /// </summary>
        /// <value>The size of the selected page.</value>
        public PaperInfo SelectedPageSize
        {
            get => _selectedPageSize;
			set
            {
                if (_selectedPageSize != value)
                {
                    _selectedPageSize = value;
                    if (_selectedPageSize != null)
                    {
                        // A non-null size is saved at once by its Type. Clearing the selection
                        // keeps the stored paper size.
                        CreateCalendarViewModel.ProgramSettings.PaperSize = _selectedPageSize.Type;
                    }

                    RaisePropertyChanged("SelectedPageSize");
                }
            }
        }
    }
}
