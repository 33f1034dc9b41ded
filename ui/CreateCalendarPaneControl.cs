using System;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Data.Utilities;
using UI.Wpf.View;
using UI.Wpf.View.Controls;
using UI.Wpf.ViewModel;

namespace Pribedex.PrintableCal.UI
{
    /// <summary>
    /// The Create Calendar pane: the template list (CreateCalendarControl), then, on Next, the
    /// chosen template's options (TemplateOptionsControl), then, on Next there, the calendar list
    /// (CalendarDataSourcesControl), where the calendars to include are chosen. Done there makes
    /// the template the one chosen last and has the add-in generate its calendar; each Back
    /// returns to the step before. A template's Customize command hands its file to the add-in.
    /// </summary>
    public class CreateCalendarPaneControl : TemplatePaneControl
    {
        private readonly CreateCalendarControl _templateList;
        private readonly CalendarDataSourcesControl _calendarList;
        private readonly Action _generateCalendar;
        private TemplateOptionsControl _templateOptions;

        public CreateCalendarPaneControl(CreateCalendarViewModel createCalendar, CalendarDataSourcesViewModel calendars, Action generateCalendar, Action<TemplateFile> customizeTemplate)
            : base(createCalendar)
        {
            CreateCalendar = createCalendar;
            _generateCalendar = generateCalendar;
            View = _templateList = new CreateCalendarControl(createCalendar);
            _calendarList = new CalendarDataSourcesControl { DataContext = calendars };
            createCalendar.NextCommanded += Handler(ShowOptions);
            createCalendar.CustomizeTemplateCommanded += Handler(() => customizeTemplate(createCalendar.SelectedTemplateFile.File));
            calendars.BackCommanded += Handler(() => View = _templateOptions);
            calendars.DoneCommanded += Handler(Generate);
        }

        public CreateCalendarViewModel CreateCalendar { get; }

        private void ShowOptions()
        {
            TemplateFileViewModel templateFile = CreateCalendar.SelectedTemplateFile;
            // Removed first, so each file's handlers stay attached once however often it is shown.
            templateFile.BackCommanded -= TemplateFile_BackCommanded;
            templateFile.BackCommanded += TemplateFile_BackCommanded;
            templateFile.NextCommanded -= TemplateFile_NextCommanded;
            templateFile.NextCommanded += TemplateFile_NextCommanded;
            View = _templateOptions = new TemplateOptionsControl(templateFile);
        }

        private void TemplateFile_BackCommanded(object sender, EventArgs e)
        {
            View = _templateList;
        }

        private void TemplateFile_NextCommanded(object sender, EventArgs e)
        {
            View = _calendarList;
        }

        private void Generate()
        {
            // The options are saved by now; the add-in generates from the template chosen last.
            BaseViewModel.ProgramSettings.DefaultTemplateTitle = CreateCalendar.SelectedTemplateFile.Title;
            _generateCalendar();
        }
    }
}
