// Stand-in for VSTO's Microsoft.Office.Tools (AddInBase, CustomTaskPane, CustomTaskPaneCollection,
// Factory) and Microsoft.Office.Tools.Excel.ApplicationFactory. The host (Office, through the VSTO
// runtime) creates the add-in with its factory and services, then calls Initialize and
// FinishInitialization, which raises Startup; Office calls CreateRibbonExtensibilityObject only
// when it shows its ribbon, and OnShutdown, which raises Shutdown, when it unloads the add-in.
// These calls are public here so that a host can make them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;

namespace Microsoft.Office.Tools
{
    public abstract class AddInBase
    {
        private readonly Factory _factory;
        private readonly IServiceProvider _serviceProvider;

        protected AddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
            _factory = factory;
            _serviceProvider = serviceProvider;
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        public virtual void Initialize()
        {
        }

        public virtual void FinishInitialization()
        {
            Startup?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Creates the add-in's ribbons (CreateRibbonObjects) in its factory, where its ribbon collection finds them.</summary>
        public void CreateRibbonExtensibilityObject()
        {
            _factory.GetRibbonFactory().Ribbons.AddRange(CreateRibbonObjects());
        }

        protected virtual RibbonBase[] CreateRibbonObjects() => new RibbonBase[0];

        /// <summary>An object of the host, such as its Application, from the services it gave.</summary>
        protected T GetHostItem<T>(Type type, string cookie) => (T)_serviceProvider.GetService(type);
    }

    public class Factory
    {
        private readonly RibbonFactory _ribbonFactory = new RibbonFactory();

        public RibbonFactory GetRibbonFactory() => _ribbonFactory;
    }

    /// <summary>A task pane: a WinForms control that the host shows beside the document.</summary>
    public class CustomTaskPane
    {
        private bool _visible;

        internal CustomTaskPane(UserControl control, string title)
        {
            Control = control;
            Title = title;
        }

        public UserControl Control { get; }
        public string Title { get; }

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                Control.Visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control, title);
            _panes.Add(pane);
            return pane;
        }

        public IEnumerator<CustomTaskPane> GetEnumerator() => _panes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Microsoft.Office.Tools.Excel
{
    /// <summary>The factory VSTO gives an Excel add-in.</summary>
    public class ApplicationFactory : Factory
    {
    }
}
