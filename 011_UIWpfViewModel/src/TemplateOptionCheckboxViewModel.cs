/*
 * Wraps a checkbox template option, relying entirely on the base class for value handling.
 */
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class TemplateOptionCheckboxViewModel : TemplateOptionViewModelBase
    {
        public TemplateOptionCheckboxViewModel(TemplateOptionCheckbox option,
            TemplateFileViewModel parent) : base(option, parent)
        {
        }
    }
}
