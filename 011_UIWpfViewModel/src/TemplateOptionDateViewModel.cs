/*
 * Wraps a date template option, relying entirely on the base class for value handling.
 */
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class TemplateOptionDateViewModel : TemplateOptionViewModelBase
    {
        public TemplateOptionDateViewModel(TemplateOptionDate option, TemplateFileViewModel parent) :
            base(option, parent)
        {
        }
    }
}
