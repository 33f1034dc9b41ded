/*
 * Shows the template list with a Customize button below it; the button's command and a template's
 * own Customize both pass the selected template's file to the add-in's callback, and errors are
 * shown rather than thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Pribedex.PrintableCal.Data.Utilities;
using UI.Wpf.View.Controls;
using UI.Wpf.ViewModel;

namespace Pribedex.PrintableCal.UI
{
    /// <summary>The Customize Template pane: the template list and a Customize button, which hands the chosen file to the add-in to open.</summary>
    public class CustomizeTemplatePaneControl : TemplatePaneControl
    {
        public CustomizeTemplatePaneControl(CustomizeTemplateViewModel customizeTemplate, Action<TemplateFile> customize)
            : base(customizeTemplate)
        {
            CustomizeTemplate = customizeTemplate;
            // One handler is attached to both events; it reads the selection only when an event is
            // raised, so it follows later changes of selection.
            EventHandler open = Handler(() => customize(customizeTemplate.SelectedTemplateFile.File));
            customizeTemplate.CustomizeCommanded += open;
            customizeTemplate.CustomizeTemplateCommanded += open;

            var panel = new DockPanel { Margin = new Thickness(8), DataContext = customizeTemplate };
            Button button = Views.Command("Customize", nameof(CustomizeTemplateViewModel.CustomizeCommand));
            DockPanel.SetDock(button, System.Windows.Controls.Dock.Bottom);
            // The button is added before the list and docked at the bottom, so the list, added
            // last, fills the space left above it.
            panel.Children.Add(button);
            panel.Children.Add(new SelectTemplateControl());
            View = panel;
        }

        public CustomizeTemplateViewModel CustomizeTemplate { get; }
    }
}
