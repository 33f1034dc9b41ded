/*
 * Wraps a text editor template option, relying entirely on the base class for value handling.
 */
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class TemplateOptionTextEditorViewModel : TemplateOptionViewModelBase
    {
        public TemplateOptionTextEditorViewModel(TemplateOptionTextEditor option,
            TemplateFileViewModel parent) : base(option, parent)
        {
        }
    }
}
