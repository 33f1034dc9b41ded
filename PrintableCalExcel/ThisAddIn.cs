using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Licensing;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Licensing;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using Pribedex.PrintableCal.UI;
using UI.Wpf.View.Windows;
using UI.Wpf.ViewModel;

namespace PrintableCalExcel
{
    /// <summary>
    /// The Excel add-in, as Excel calls it: the start, the panes, the generation and the dialogs
    /// that the three add-ins share (OfficeAddIn), with the panes' work done in the active
    /// workbook, and two more panes: Customize Template and Save as Template.
    /// </summary>
    public partial class ThisAddIn
    {
        protected override RibbonBase Ribbon => Globals.Ribbons.ribbon;

        protected override int Hwnd => Application.Hwnd;

        protected override AddInType AddInType => AddInType.Excel;

        protected override bool CanInsertCells => true;

        protected override void InitializeRibbon(ProgramSettings settings, LicensingViewModel license)
        {
            Globals.Ribbons.ribbon.Initialize(settings, license);
        }

        protected override UserControl CreatePaneControl(string title)
        {
            switch (title)
            {
                case "PrintableCal - Customize Template":
                    return new CustomizeTemplatePaneControl(new CustomizeTemplateViewModel(Templates, DataUtils.GetTemplateFiles()), CustomizeTemplate);
                case "PrintableCal - Save as Template":
                    string path = Application.ActiveWorkbook?.FullName;
                    return new SaveAsTemplatePaneControl(new SaveAsTemplateViewModel(Templates, Session.Settings, File.Exists(path) ? new TemplateFile(path) : null), SaveAsTemplate);
                default:
                    return base.CreatePaneControl(title);
            }
        }

        /// <summary>Generates into the active workbook or a new one as chosen.</summary>
        public override void Generate(IStatus status)
        {
            Session.GenerateCalendar(Application, Session.Settings.TargetCurrent ? Application.ActiveWorkbook : null, status);
        }

        public override void RefreshQuickCalendarMenu()
        {
            Globals.Ribbons.ribbon.RefreshQuickCalendarButton();
        }

        /// <summary>
        /// Writes the date into the active cell, as a date or as its short or long text. Then, as
        /// chosen, the cell is selected, or selected and opened for editing (F2).
        /// </summary>
        public override void InsertDate(DateTime date)
        {
            Range cell = Application.ActiveCell;
            string format = Session.Settings.InsertDateFormat;
            cell.Value = format == "Short" ? date.ToShortDateString() : format == "Long" ? date.ToLongDateString() : (object)date.Date;
            if (Session.Settings.ActivateCellType == ActivateCellType.None) return;
            cell.Select();
            if (Session.Settings.ActivateCellType == ActivateCellType.Edit) Application.SendKeys("{F2}");
        }

        /// <summary>The mini calendar and the legend go in from the active cell on.</summary>
        protected override void InsertCells(Action<Range> insert)
        {
            insert(Application.ActiveCell);
        }

        /// <summary>A picture of the cells put into a new workbook, which is then closed, goes in at the active cell.</summary>
        protected override void InsertPicture(Action<Range> insert)
        {
            Range target = Application.ActiveCell;
            Workbook workbook = Application.Workbooks.Add();
            insert(workbook.ActiveSheet.Cells[1, 1]);
            workbook.ActiveSheet.UsedRange.CopyPicture();
            workbook.Close(false);
            target.Worksheet.Paste(target);
        }

        /// <summary>
        /// Opens the template file to edit. A template not yet among the user's is copied there
        /// first, so that the copy is edited and the installed one can be restored.
        /// </summary>
        public override void CustomizeTemplate(TemplateFile templateFile)
        {
            string path = Path.Combine(FileUtils.TemplatePathUserDefined, Path.GetFileName(templateFile.Filename));
            if (!File.Exists(path)) File.Copy(templateFile.Filename, path);
            Application.Workbooks.Open(path);
        }

        /// <summary>
        /// Saves the active workbook as the template of the pane, once it passes the rules of the
        /// style chosen. Otherwise the validation window lists the problems: Retry checks again, and
        /// when there are only warnings, Continue saves anyway.
        /// </summary>
        private void SaveAsTemplate(SaveAsTemplateViewModel saveAs)
        {
            ITemplate template = Templates.First(x => x.Metadata.Style == saveAs.SelectedTemplateStyle).Value;
            List<ValidationResult> problems = template.Validate(Application.ActiveWorkbook).Where(x => x.Type != ValidationResultType.Success).ToList();
            if (problems.Count == 0)
            {
                Save();
                return;
            }

            var validation = new TemplateValidationViewModel(problems, new SaveTemplateCommandedEventArgs());
            var window = new ValidationWindow(validation);
            validation.SaveTemplateCommanded += (sender, e) =>
            {
                window.Close();
                SaveAsTemplate(saveAs);
            };
            validation.SaveTemplateWithWarningsCommanded += (sender, e) =>
            {
                window.Close();
                if (validation.IsValid) Save();
            };
            ShowDialog(window);

            void Save()
            {
                string path = SaveAsTemplate(saveAs.TemplateName, saveAs.SelectedTemplateStyle, saveAs.TemplateDescription);
                if (saveAs.IsExportToFileChecked) Export(new TemplateFile(path));
            }
        }

        /// <summary>Exports the template file where the licence allows it; otherwise offers the upgrade, as the template list's Export does.</summary>
        private async void Export(TemplateFile templateFile)
        {
            try
            {
                if (LicenseValidator.Instance.IsFeatureAvailable(FeatureType.Export))
                {
                    templateFile.Export();
                    return;
                }

                string message = $"The ability to export templates is not available in {LicenseValidator.Instance.LicenseType.GetDescription()}. Would you like to upgrade?";
                if (Licensing.IsAffiliate)
                {
                    if (MessageBox.Show(message, "Upgrade?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        ProcessUtils.OpenWebPage("https://www.calendar-vendor.example/License");
                    return;
                }

                var purchase = new PurchaseViewModel();
                if (await purchase.InitializeAsync())
                {
                    purchase.IntroText = message;
                    ShowDialog(new PurchaseWindow(purchase));
                }
            }
            catch (Exception ex)
            {
                FormError.ShowError(ex);
            }
        }

        /// <summary>Saves the active workbook, with the title, style and description, as a template file among the user's; returns its path.</summary>
        public string SaveAsTemplate(string title, string style, string description)
        {
            Workbook workbook = Application.ActiveWorkbook;
            workbook.BuiltinDocumentProperties["Title"].Value = title;
            workbook.BuiltinDocumentProperties["Subject"].Value = style;
            workbook.BuiltinDocumentProperties["Comments"].Value = description ?? "";
            string fileName = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
            string path = Path.Combine(FileUtils.TemplatePathUserDefined, fileName + ".xltp");
            workbook.SaveAs(path, XlFileFormat.xlXMLSpreadsheet);
            return path;
        }
    }
}
