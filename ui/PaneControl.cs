using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Pribedex.PrintableCal.Common;
using UI.Wpf.View.Windows;
using UI.Wpf.ViewModel;

namespace Pribedex.PrintableCal.UI
{
    /// <summary>A task pane's WinForms control: a WPF view that fills the pane.</summary>
    public class PaneControl : UserControl
    {
        private readonly ElementHost _host = new ElementHost { Dock = DockStyle.Fill };

        protected PaneControl()
        {
            Controls.Add(_host);
        }

        protected System.Windows.UIElement View
        {
            get => _host.Child;
            set => _host.Child = value;
        }

        /// <summary>A handler that runs the action and shows what went wrong, as the ribbon's handlers do.</summary>
        protected static EventHandler Handler(Action action)
        {
            return (sender, e) =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    FormError.ShowError(ex);
                }
            };
        }
    }

    /// <summary>
    /// A pane that lists the templates. While it is visible and its view model asks for the
    /// example carousel, the carousel window shows the templates beside it.
    /// </summary>
    public abstract class TemplatePaneControl : PaneControl
    {
        private readonly BaseSelectableTemplateViewModel _templates;
        private TemplateCarouselWindow _carousel;

        protected TemplatePaneControl(BaseSelectableTemplateViewModel templates)
        {
            _templates = templates;
            templates.Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            EventHandler showCarousel = Handler(ShowCarousel);
            BaseSelectableTemplateViewModel.ExampleCarouselOptionChanged += (sender, e) =>
            {
                if (sender == _templates) showCarousel(sender, e);
            };
            VisibleChanged += showCarousel;
        }

        private void ShowCarousel()
        {
            if (Visible && _templates.IsExampleCarouselVisible)
                (_carousel ?? (_carousel = new TemplateCarouselWindow(_templates))).Show();
            else
                _carousel?.Hide();
        }
    }
}
