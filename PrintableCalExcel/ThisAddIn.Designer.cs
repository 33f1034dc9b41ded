// The part of ThisAddIn that VSTO generates for an Excel add-in: the entry that Excel calls, the
// Globals, and the ribbon collection. Its base is OfficeAddIn (ui/), on VSTO's AddInBase,
// where the task panes and the Startup handler are.
using System;
using Microsoft.Office.Tools.Excel;
using Microsoft.Office.Tools.Ribbon;
using Pribedex.PrintableCal.UI;

namespace PrintableCalExcel
{
    public sealed partial class ThisAddIn : OfficeAddIn
    {
        internal Microsoft.Office.Interop.Excel.Application Application;

        public ThisAddIn(ApplicationFactory factory, IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            Globals.Factory = factory;
        }

        public override void Initialize()
        {
            base.Initialize();
            Application = GetHostItem<Microsoft.Office.Interop.Excel.Application>(typeof(Microsoft.Office.Interop.Excel.Application), "Application");
            Globals.ThisAddIn = this;
        }

        protected override RibbonBase[] CreateRibbonObjects() => new RibbonBase[] { new PrintableCalRibbon() };
    }

    internal sealed partial class Globals
    {
        private static ThisRibbonCollection _ribbons;

        internal static ThisAddIn ThisAddIn { get; set; }

        internal static ApplicationFactory Factory { get; set; }

        internal static ThisRibbonCollection Ribbons => _ribbons ?? (_ribbons = new ThisRibbonCollection(Factory.GetRibbonFactory()));
    }

    internal sealed partial class ThisRibbonCollection : RibbonCollectionBase
    {
        internal ThisRibbonCollection(RibbonFactory factory)
            : base(factory)
        {
        }
    }
}
