using System;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Pribedex.PrintableCal.Data;
using Pribedex.PrintableCal.Data.Utilities;
using Pribedex.PrintableCal.Interfaces;
using Excel = Microsoft.Office.Interop.Excel;

namespace Pribedex.PrintableCal.UI
{
    /// <summary>
    /// An add-in of a host other than Excel (Word, PowerPoint). Calendars, mini calendars and
    /// legends are made in a hidden Excel workbook; the cells of each sheet are copied and pasted
    /// into the host in the format chosen, each sheet at a target of its own (TTarget: the slide,
    /// the selection), and the workbook is closed. A calendar goes into the current document or,
    /// as chosen, into a new one of the paper size chosen. The hidden Excel is quit when the
    /// add-in shuts down.
    /// </summary>
    public abstract class PastingAddIn<TTarget> : OfficeAddIn
    {
        private Excel.Application _excel;

        protected PastingAddIn(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
            : base(factory, serviceProvider, primaryCookie, identifier)
        {
        }

        public override void FinishInitialization()
        {
            Shutdown += (sender, e) => _excel?.Quit();
            base.FinishInitialization();
        }

        /// <summary>The Excel the calendars are made in, started unseen on first use.</summary>
        public Excel.Application ExcelApplication => _excel ?? (_excel = new Excel.Application());

        protected override AddInType AddInType => AddInType.Print;

        protected override bool CanInsertCells => false;

        /// <summary>Where the first sheet's cells go.</summary>
        protected abstract TTarget FirstTarget { get; }

        /// <summary>Where the next sheet's cells go, on a page of their own after the target before.</summary>
        protected abstract TTarget NextTarget(TTarget previous);

        /// <summary>Pastes the cells copied at the target in the format.</summary>
        protected abstract void PasteSpecial(TTarget target, PasteFormatType format);

        /// <summary>Adds a new document (a presentation with a blank slide) of the paper's size, which becomes the one the targets are in.</summary>
        protected abstract void AddDocument(PaperInfo paper);

        public override void Generate(IStatus status)
        {
            Excel.Workbook workbook = Session.GenerateCalendar(ExcelApplication, null, status);
            if (workbook == null) return;
            if (!Session.Settings.TargetCurrent) AddDocument(PaperSizes.Get(Session.Settings.PaperSize));
            Paste(workbook, Session.Settings.PasteFormatType);
        }

        /// <summary>
        /// Pastes the cells of the first sheet at the first target in the format, those of each
        /// further sheet at the next target after the one before, and closes the workbook.
        /// </summary>
        public void Paste(Excel.Workbook workbook, PasteFormatType format)
        {
            TTarget target = FirstTarget;
            foreach (Excel.Worksheet sheet in workbook.Sheets)
            {
                if (sheet.Index > 1) target = NextTarget(target);
                sheet.UsedRange.Copy();
                PasteSpecial(target, format);
            }
            workbook.Close(false);
        }

        /// <summary>What the Insert panes can't put into cells here goes in as a picture.</summary>
        protected override void InsertCells(Action<Excel.Range> insert)
        {
            InsertPicture(insert);
        }

        /// <summary>Puts cells into a new hidden workbook from A1 on, and pastes them into the host as a picture.</summary>
        protected override void InsertPicture(Action<Excel.Range> insert)
        {
            Excel.Workbook workbook = ExcelApplication.Workbooks.Add();
            insert(workbook.ActiveSheet.Cells[1, 1]);
            Paste(workbook, PasteFormatType.Picture);
        }

        /// <summary>Templates are customized in Excel: a template's Customize in the pane says so, as the ribbon's Customize does.</summary>
        public override void CustomizeTemplate(TemplateFile templateFile)
        {
            ShowCarouselWindowOnTop(false);
            MessageBox.Show("PrintableCal templates can only be customized from within Excel.", "Customize Template", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ShowCarouselWindowOnTop(true);
        }
    }
}
