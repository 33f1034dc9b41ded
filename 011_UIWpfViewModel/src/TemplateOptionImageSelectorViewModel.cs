/*
 * Wraps an image selector template option, relying entirely on the base class for value handling.
 */
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class TemplateOptionImageSelectorViewModel : TemplateOptionViewModelBase
    {
        public TemplateOptionImageSelectorViewModel(TemplateOptionImageSelector option,
            TemplateFileViewModel parent) : base(option, parent)
        {
        }
    }
}
