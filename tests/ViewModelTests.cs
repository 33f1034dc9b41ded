/*
 * Drives the view models behind date insertion, mini calendar insertion, the options, template
 * validation, update checks and template options through their properties, commands and events,
 * then checks what they wrote into the shared ProgramSettings or raised. Most tests first install
 * a fresh settings object through NewSettings, so values left by an earlier test cannot leak into
 * their assertions.
 */
using System;
using System.IO;
using System.Linq;
using Pribedex.PrintableCal.Addins.Templates.YearMonthRowsTemplate;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using UI.Wpf.ViewModel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The work of the panes' and dialogs' view models that needs no window (WPF cannot run here).
    /// One class, so the tests run one at a time: the view models share the static ProgramSettings.
    /// The options test changes only the calendar name template, which the default item text does
    /// not use, so templates generated meanwhile by other tests are not affected.
    /// </summary>
    public class ViewModelTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this clearing runs before every test.
        /// </summary>
        public ViewModelTests()
        {
            UserFolders.Clear();
        }

        /// <summary>
        /// Assigning the static BaseViewModel.ProgramSettings and returning the same object lets a
        /// test inspect what a view model wrote without any save step.
        /// </summary>
        private static ProgramSettings NewSettings()
        {
            return BaseViewModel.ProgramSettings = new ProgramSettings();
        }

        [Fact]
        public void InsertDate_WritesTheSettingsAtOnceAndInsertsAPickedDate()
        {
            var settings = NewSettings();
            var viewModel = new InsertDateViewModel(true);
            var inserted = 0;
            viewModel.InsertDateCommanded += (sender, e) => inserted++;

            // Index 1 of each selector maps to ActivateCellType.Select and to double-click
            // insertion, as the asserts below show; the values reach the settings as soon as they
            // are set.
            viewModel.ActivateCellIndex = 1;
            viewModel.DateSelectionModeIndex = 1;
            viewModel.SelectedDate = new DateTime(2025, 3, 14);
            // Clearing the date must not raise the event, which is why the count stays at 1 after
            // two assignments.
            viewModel.SelectedDate = null;

            Assert.Equal(ActivateCellType.Select, settings.ActivateCellType);
            Assert.True(settings.DoubleClickToInsertDate);
            Assert.Equal(1, inserted);
        }

        [Fact]
        public void MiniCalendar_InsertWritesTheSettingsBeforeItIsRaised()
        {
            var settings = NewSettings();
            var viewModel = new InsertMiniCalendarViewModel
            {
                StartMonth = new DateTime(2025, 6, 1), DimensionWidth = 4, DimensionHeight = 2, SelectedMonthOrientationIndex = 1
            };
            int columnsWhenRaised = 0;
            // The handler reads the settings at the moment the event fires, so a value of 4 proves
            // they are written before the event is raised, not after.
            viewModel.InsertMiniCalendarCommanded += (sender, e) => columnsWhenRaised = settings.MiniCalendarSettings.NumberOfColumns;

            viewModel.InsertCommand.Execute(null);

            Assert.Equal(4, columnsWhenRaised);
            Assert.Equal(2, settings.MiniCalendarSettings.NumberOfRows);
            // The first month is stored as ticks of the same DateTime given as StartMonth.
            Assert.Equal(new DateTime(2025, 6, 1).Ticks, settings.MiniCalendarSettings.FirstMonthTicks);
            Assert.Equal(MiniCalendarFlow.TopToBottom, settings.MiniCalendarSettings.Flow);
        }

        [Fact]
        public void Options_ItemTextTemplatesAreSavedAndReset()
        {
            var settings = NewSettings();
            var viewModel = new ProgramOptionsViewModel(settings);
            // The preview is the template with [Value] replaced by a sample name: ' ([Value]) '
            // becomes ' (Example Calendar) '.
            Assert.Equal(" (Example Calendar) ", viewModel.CalendarNameTemplatePreview);
            Assert.False(viewModel.IsItemTemplateDifferentThanDefault);

            viewModel.CalendarNameTemplate = " <[Value]> ";
            Assert.True(viewModel.IsItemTemplateDifferentThanDefault);
            viewModel.SaveCommand.Execute(null);

            Assert.Equal(" <[Value]> ", settings.CalendarNameTemplate);
            // Saving leaves ProxySettings null, so a save does not create proxy settings that were
            // never set.
            Assert.Null(settings.ProxySettings);

            // Reset is checked on the view model only; the value already saved into the settings
            // is not looked at again.
            viewModel.ItemTemplateResetCommand.Execute(null);
            Assert.Equal(" ([Value]) ", viewModel.CalendarNameTemplate);
            Assert.False(viewModel.IsItemTemplateDifferentThanDefault);
        }

        [Fact]
        public void Validation_ShowsWarningsAndContinuesWithTheSaveRequest()
        {
            var request = new SaveTemplateCommandedEventArgs();
            var viewModel = new TemplateValidationViewModel(new[]
            {
                new ValidationResult(ValidationResultType.Success, "Found StartDate", "", ""),
                new ValidationResult(ValidationResultType.Warning, "No Title cell", "The title is not shown.", "Name a cell Title.")
            }, request);
            SaveTemplateCommandedEventArgs continued = null;
            viewModel.SaveTemplateWithWarningsCommanded += (sender, e) => continued = e;

            viewModel.ContinueCommand.Execute(null);

            // Results drops the Success entry and keeps only the warning; IsValid stays true
            // because no result is an Error.
            Assert.Equal("No Title cell", Assert.Single(viewModel.Results).Summary);
            Assert.True(viewModel.IsValid);
            Assert.Equal("Template Warnings", viewModel.Title);
            // Continue passes on the very same request object the view model was built with.
            Assert.Same(request, continued);
        }

        [Fact]
        public void CheckForUpdates_OffersANewerVersion()
        {
            // The return value is unused; the call only gives this view model a fresh shared
            // settings object.
            NewSettings();
            var viewModel = new CheckForUpdatesViewModel(new UpdateInfo
            {
                CurrentVersion = new Version(1, 2, 0, 0), AvailableVersion = new Version(1, 3, 0, 0)
            });

            Assert.True(viewModel.IsUpdateAvailable);
            Assert.True(viewModel.UpdateCommand.CanExecute(null));
            Assert.Equal("A new version of PrintableCal is available. Would you like to update?", viewModel.ResultText);
            Assert.NotEqual(viewModel.InstalledVersion, viewModel.LatestVersion);
        }

        [Fact]
        public void TemplateOptions_RestoreDefaultsPutsTheDefaultBack()
        {
            NewSettings();
            var template = new YearMonthRowsTemplate();
            var file = new TemplateFile(Path.Combine(FileUtils.TemplatePathDefault, "Year - Months as Rows.xltp"));
            var viewModel = new TemplateFileViewModel(file, template, null);
            var firstDay = (TemplateOptionComboBoxViewModel)viewModel.Options.Single(x => x.Label == "First day of week:");
            var defaultDay = firstDay.Value;

            // Equals on objects compares boxed values, so any allowed value other than the default
            // is picked, whatever its type.
            firstDay.Value = firstDay.AllowedValues.First(x => !Equals(x, defaultDay));
            Assert.True(viewModel.HasNonDefaultTemplateSetting);
            viewModel.RestoreDefaultSettingsCommand.Execute(null);

            Assert.Equal(defaultDay, firstDay.Value);
            Assert.False(viewModel.HasNonDefaultTemplateSetting);
        }
    }
}
