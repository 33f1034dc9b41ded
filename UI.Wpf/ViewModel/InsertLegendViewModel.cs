/*
 * Backs the insert-legend dialog. The constructor loads LegendSettings from ProgramSettings,
 * creating defaults if absent, into the colours, column count, picture flag, legend type and
 * category checks. InsertCommand writes these back, saves, and raises InsertLegendCommanded. The
 * legend type is held as an index: 0 means by calendar and 1 means by category. The category
 * checks set here are on the items of CalendarDataSources.Categories, so they also change that
 * shared list.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class InsertLegendViewModel : BaseViewModel
    {
        private bool _insertAsPicture;
        private ICommand _insertCommand;
        private int _maxColumns = 1;
        private int _selectedLegendTypeIndex;

        public InsertLegendViewModel(CalendarDataSourcesViewModel calendarDataSourcesViewModel, bool canInsertCells)
        {
            // Creates default settings when none are stored, so every later read of LegendSettings
            // has an object.
            if (ProgramSettings.LegendSettings == null)
            {
                ProgramSettings.LegendSettings = new LegendSettings();
            }

            CanInsertCells = canInsertCells;
            MaxColumns = ProgramSettings.LegendSettings.MaxColumns;
            CalendarDataSources = calendarDataSourcesViewModel;
            IAppearance appearance = new Appearance()
            {
                ForeColor = System.Drawing.Color.FromArgb(ProgramSettings.LegendSettings.ForegroundColorARGB),
                BackgroundColor = System.Drawing.Color.FromArgb(ProgramSettings.LegendSettings.BackgroundColorARGB),
                BorderColor = System.Drawing.Color.FromArgb(ProgramSettings.LegendSettings.BorderColorARGB)
            };

            Appearance = new AppearanceViewModel(appearance);

            // When cells cannot be inserted, the legend is always a picture, and the stored
            // preference is left as it was because InsertCommand writes it back only when
            // CanInsertCells is true.
            if (CanInsertCells)
            {
                InsertAsPicture = ProgramSettings.LegendSettings.InsertLegendAsPicture;
            }
            else
            {
                InsertAsPicture = true;
            }

            // Any legend type other than ByCalendar maps to index 1. The field is set directly
            // because no view is bound yet.
            if (ProgramSettings.LegendSettings.LegendType == LegendType.ByCalendar)
            {
                _selectedLegendTypeIndex = 0;
            }
            else
            {
                _selectedLegendTypeIndex = 1;
            }

            // Select categories.
            foreach (var category in CalendarDataSources.Categories.All)
            {
                // Overwrites every category's check state: a category is checked only if its exact
                // name is in the saved SelectedCategories. With an empty saved list, every
                // category is unchecked.
                category.IsChecked = ProgramSettings.LegendSettings.SelectedCategories.Contains(category.Name);
            }
        }

        public event EventHandler InsertLegendCommanded;

        public AppearanceViewModel Appearance { get; }
        public CalendarDataSourcesViewModel CalendarDataSources { get; }
        public bool CanInsertCells { get; }

        public bool InsertAsPicture
        {
            get => _insertAsPicture;
            set
            {
                if (_insertAsPicture != value)
                {
                    _insertAsPicture = value;
                    RaisePropertyChanged(nameof(InsertAsPicture));
                }
            }
        }

        public ICommand InsertCommand
        {
            get
            {
                return _insertCommand ?? (_insertCommand = new RelayCommand(() =>
                {
                    ProgramSettings.LegendSettings.MaxColumns = MaxColumns;
                    // Packs the A, R, G and B bytes into one int with A in the top 8 bits, the
                    // layout Color.FromArgb reads back in the constructor. Example: opaque red
                    // (255, 255, 0, 0) becomes 0xFFFF0000, which is the int -65536.
                    ProgramSettings.LegendSettings.ForegroundColorARGB = Appearance.Foreground.A << 24 | Appearance.Foreground.R << 16 | Appearance.Foreground.G << 8 | Appearance.Foreground.B;
                    ProgramSettings.LegendSettings.BackgroundColorARGB = Appearance.Background.A << 24 | Appearance.Background.R << 16 | Appearance.Background.G << 8 | Appearance.Background.B;
                    ProgramSettings.LegendSettings.BorderColorARGB = Appearance.BorderColor.A << 24 | Appearance.BorderColor.R << 16 | Appearance.BorderColor.G << 8 | Appearance.BorderColor.B;
                    if (CanInsertCells)
                    {
                        ProgramSettings.LegendSettings.InsertLegendAsPicture = InsertAsPicture;
                    }

                    // The saved category list is replaced only for a by-category legend. A
                    // by-calendar legend keeps the previous list.
                    if (_selectedLegendTypeIndex == 0)
                    {
                        ProgramSettings.LegendSettings.LegendType = LegendType.ByCalendar;
                    }
                    else
                    {
                        ProgramSettings.LegendSettings.LegendType = LegendType.ByCategory;
                        ProgramSettings.LegendSettings.SelectedCategories.Clear();
                        foreach (var category in CalendarDataSources.Categories.Checked)
                        {
                            ProgramSettings.LegendSettings.SelectedCategories.Add(category.Name);
                        }
                    }

                    ProgramSettings.Save();

                    // The dialog is enabled when the calendar type has at least one selected
                    // calendar, or when the category type has at least one checked category.
                    InsertLegendCommanded?.Invoke(this, null);
                }, () => (IsCalendarLegendTypeSelected && CalendarDataSources.NumberOfSelectedCalendars > 0) ||
                         (IsCategoryLegendTypeSelected && CalendarDataSources.Categories.Checked.Count > 0)));
            }
        }

        public bool IsCalendarLegendTypeSelected => _selectedLegendTypeIndex == 0;

        public bool IsCategoryLegendTypeSelected => _selectedLegendTypeIndex == 1;

        public int MaxColumns
        {
            get => _maxColumns;
            set
            {
                if (_maxColumns != value)
                {
                    _maxColumns = value;
                    RaisePropertyChanged(nameof(MaxColumns));
                }
            }
        }

        public int SelectedLegendTypeIndex
        {
            get => _selectedLegendTypeIndex;
            set
            {
                if (_selectedLegendTypeIndex != value)
                {
                    _selectedLegendTypeIndex = value;
                    RaisePropertyChanged(nameof(SelectedLegendTypeIndex));
                    // Both derived flags read the index, so each is notified along with it.
                    RaisePropertyChanged(() => IsCategoryLegendTypeSelected);
                    RaisePropertyChanged(() => IsCalendarLegendTypeSelected);
                }
            }
        }
    }
}
