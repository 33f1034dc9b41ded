using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel;

/// <summary>
/// Adds nothing to TemplateOptionViewModelBase. The checkbox binds to the inherited Value.
/// </summary>
public class TemplateOptionCheckboxViewModel : TemplateOptionViewModelBase
{
	/// <summary>
	/// Construct the view model with a calendar option in mind.<br />
	/// </summary>
	public TemplateOptionCheckboxViewModel(TemplateOptionCheckbox option, TemplateFileViewModel parent) : base(option, parent)
	{}
}
