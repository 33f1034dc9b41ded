using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel;

/// <summary>
/// Adds nothing to TemplateOptionViewModelBase. The editor binds to the inherited Value.
/// </summary>
public class TemplateOptionMonthAndYearViewModel : TemplateOptionViewModelBase
{
	/// <summary>
	/// Construct the view model with a calendar option in mind.<br />
	/// </summary>
	public TemplateOptionMonthAndYearViewModel(TemplateOptionMonthAndYear option, TemplateFileViewModel parent)
		: base(option, parent)
	{}
}
