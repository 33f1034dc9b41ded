// Stand-in for VSTO's ribbon (Microsoft.Office.Tools.Ribbon) and Office's
// Microsoft.Office.Core.RibbonControlSize: the ribbon, its tabs, groups and controls as plain
// objects. Office raises Load and Close, and a control's Click or ItemsLoading, when the user
// works the ribbon; nothing does here.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

namespace Microsoft.Office.Core
{
    public enum RibbonControlSize
    {
        RibbonControlSizeRegular,
        RibbonControlSizeLarge
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    using Microsoft.Office.Core;

    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);

    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public class RibbonControlEventArgs : EventArgs
    {
    }

    public class RibbonUIEventArgs : EventArgs
    {
    }

    /// <summary>Makes the ribbon's parts, and keeps the ribbons made with it.</summary>
    public class RibbonFactory
    {
        internal readonly List<RibbonBase> Ribbons = new List<RibbonBase>();

        public RibbonTab CreateRibbonTab() => new RibbonTab();
        public RibbonGroup CreateRibbonGroup() => new RibbonGroup();
        public RibbonButton CreateRibbonButton() => new RibbonButton();
        public RibbonToggleButton CreateRibbonToggleButton() => new RibbonToggleButton();
        public RibbonMenu CreateRibbonMenu() => new RibbonMenu();
        public RibbonSeparator CreateRibbonSeparator() => new RibbonSeparator();
    }

    public class RibbonBase : Component
    {
        public RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
        }

        public RibbonFactory Factory { get; }
        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public string Name { get; set; }
        public string RibbonType { get; set; }

        public event RibbonUIEventHandler Load;
        public event EventHandler Close;

        /// <summary>
        /// Both do nothing here; in VSTO they pause and resume the ribbon's layout logic while the
        /// designer code adds its tabs and groups.
        /// </summary>
        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
    }

    /// <summary>The add-in's ribbons, as the generated ThisRibbonCollection offers them.</summary>
    public class RibbonCollectionBase
    {
        private readonly RibbonFactory _factory;

        public RibbonCollectionBase(RibbonFactory factory)
        {
            _factory = factory;
        }

        /// <summary>The ribbon of the type, or null while the host has not loaded it.</summary>
        protected T GetRibbon<T>() where T : RibbonBase => _factory.Ribbons.OfType<T>().FirstOrDefault();
    }

    public class RibbonComponent : Component
    {
        public string Name { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// All three do nothing here, unlike VSTO, where they pause, resume and force layout of the
        /// component's children.
        /// </summary>
        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        public void PerformLayout() { }
    }

    public class RibbonTab : RibbonComponent
    {
        public IList<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
    }

    public class RibbonGroup : RibbonComponent
    {
        public IList<RibbonControl> Items { get; } = new List<RibbonControl>();
    }

    public class RibbonControl : RibbonComponent
    {
        public RibbonControlSize ControlSize { get; set; }
        public Image Image { get; set; }
        public bool ShowImage { get; set; }
        public string ScreenTip { get; set; }
        public string SuperTip { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class RibbonButton : RibbonControl
    {
        public event RibbonControlEventHandler Click;
    }

    public class RibbonToggleButton : RibbonControl
    {
        public bool Checked { get; set; }
        public event RibbonControlEventHandler Click;
    }

    public class RibbonMenu : RibbonControl
    {
        public bool Dynamic { get; set; }
        public RibbonControlSize ItemSize { get; set; }
        public IList<RibbonControl> Items { get; } = new List<RibbonControl>();
        public event RibbonControlEventHandler ItemsLoading;
    }

    public class RibbonSeparator : RibbonControl
    {
    }
}
