/*
 * Wraps a month-and-year template option, relying entirely on the base class for value handling.
 */
using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel
{
    public class TemplateOptionMonthAndYearViewModel : TemplateOptionViewModelBase
    {
        public TemplateOptionMonthAndYearViewModel(TemplateOptionMonthAndYear option,
            TemplateFileViewModel parent) : base(option, parent)
        {
        }
    }
}
