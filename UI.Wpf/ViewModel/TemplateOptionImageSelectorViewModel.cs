using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel;

/// <summary>
/// Adds nothing to TemplateOptionViewModelBase. The image selector binds to the inherited Value.
/// </summary>
public class TemplateOptionImageSelectorViewModel : TemplateOptionViewModelBase
{
	/// <summary>
	/// Construct the view model with a calendar option in mind.<br />
	/// </summary>
	public TemplateOptionImageSelectorViewModel(TemplateOptionImageSelector option, TemplateFileViewModel parent) : base(option, parent)
	{}
}
