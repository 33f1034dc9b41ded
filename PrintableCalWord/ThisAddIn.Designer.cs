// The part of ThisAddIn that VSTO generates for a Word add-in: the entry that Word calls, the
// Globals, and the ribbon collection. Its base is PastingAddIn (ui/), on VSTO's AddInBase through
// OfficeAddIn, where the task panes and the Startup handler are.
using System;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Office.Tools.Word;
using Pribedex.PrintableCal.UI;

namespace PrintableCalWord
{
    public sealed partial class ThisAddIn : PastingAddIn<Microsoft.Office.Interop.Word.Selection>
    {
        internal Microsoft.Office.Interop.Word.Application Application;

        public ThisAddIn(ApplicationFactory factory, IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            Globals.Factory = factory;
        }

        public override void Initialize()
        {
            base.Initialize();
            Application = GetHostItem<Microsoft.Office.Interop.Word.Application>(typeof(Microsoft.Office.Interop.Word.Application), "Application");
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
