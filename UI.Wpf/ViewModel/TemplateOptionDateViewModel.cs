using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel;

/// <summary>
/// Adds nothing to TemplateOptionViewModelBase. The date editor binds to the inherited Value.
/// </summary>
public class TemplateOptionDateViewModel : TemplateOptionViewModelBase
{
	/// <summary>
	/// Construct the view model with a calendar option in mind.<br />
	/// </summary>
	public TemplateOptionDateViewModel(TemplateOptionDate option, TemplateFileViewModel parent) : base(option, parent)
	{}
}
