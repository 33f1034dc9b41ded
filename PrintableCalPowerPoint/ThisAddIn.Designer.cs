// The part of ThisAddIn that VSTO generates for a PowerPoint add-in: the entry that PowerPoint
// calls, the Globals, and the ribbon collection, with the ribbon's property that a ribbon designer
// file adds (this ribbon has none). Its base is PastingAddIn (ui/), on VSTO's AddInBase through
// OfficeAddIn, where the task panes and the Startup handler are.
using System;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Ribbon;
using Pribedex.PrintableCal.UI;

namespace PrintableCalPowerPoint
{
    public sealed partial class ThisAddIn : PastingAddIn<Microsoft.Office.Interop.PowerPoint.Slide>
    {
        internal Microsoft.Office.Interop.PowerPoint.Application Application;

        public ThisAddIn(Factory factory, IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            Globals.Factory = factory;
        }

        public override void Initialize()
        {
            base.Initialize();
            Application = GetHostItem<Microsoft.Office.Interop.PowerPoint.Application>(typeof(Microsoft.Office.Interop.PowerPoint.Application), "Application");
            Globals.ThisAddIn = this;
        }

        protected override RibbonBase[] CreateRibbonObjects() => new RibbonBase[] { new PrintableCalRibbon() };
    }

    internal sealed partial class Globals
    {
        private static ThisRibbonCollection _ribbons;

        internal static ThisAddIn ThisAddIn { get; set; }

        internal static Factory Factory { get; set; }

        internal static ThisRibbonCollection Ribbons => _ribbons ?? (_ribbons = new ThisRibbonCollection(Factory.GetRibbonFactory()));
    }

    internal sealed partial class ThisRibbonCollection : RibbonCollectionBase
    {
        internal ThisRibbonCollection(RibbonFactory factory)
            : base(factory)
        {
        }

        internal PrintableCalRibbon PrintableCalRibbon => GetRibbon<PrintableCalRibbon>();
    }
}
