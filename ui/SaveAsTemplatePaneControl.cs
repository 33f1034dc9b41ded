using System;
using System.Windows;
using UI.Wpf.ViewModel;

namespace Pribedex.PrintableCal.UI
{
    /// <summary>
    /// The Save as Template pane: the template's name, an existing template to start from, its
    /// style and description, and Save, which hands them to the add-in.
    /// </summary>
    public class SaveAsTemplatePaneControl : PaneControl
    {
        public SaveAsTemplatePaneControl(SaveAsTemplateViewModel saveAsTemplate, Action<SaveAsTemplateViewModel> save)
        {
            saveAsTemplate.SaveCommanded += Handler(() => save(saveAsTemplate));
            var existing = Views.Choice(nameof(SaveAsTemplateViewModel.TemplateFiles), nameof(SaveAsTemplateViewModel.SelectedTemplateFile));
            existing.DisplayMemberPath = nameof(TemplateFileViewModel.Title);
            View = Views.Form(saveAsTemplate, new (string, FrameworkElement)[]
            {
                ("Name", Views.Text(nameof(SaveAsTemplateViewModel.TemplateName))),
                ("Start from", existing),
                ("Style", Views.Choice(nameof(SaveAsTemplateViewModel.TemplateStyles), nameof(SaveAsTemplateViewModel.SelectedTemplateStyle))),
                ("Description", Views.Text(nameof(SaveAsTemplateViewModel.TemplateDescription))),
                (null, Views.Check("Also export it to a file", nameof(SaveAsTemplateViewModel.IsExportToFileChecked)))
            }, "Save", nameof(SaveAsTemplateViewModel.SaveCommand));
        }
    }
}
