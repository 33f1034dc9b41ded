using Pribedex.PrintableCal.Common;

namespace UI.Wpf.ViewModel;

/// <summary>
/// Adds nothing to TemplateOptionViewModelBase. The text box binds to the inherited Value.
/// </summary>
public class TemplateOptionTextEditorViewModel : TemplateOptionViewModelBase
{
	/// <summary>
	/// Construct the view model with a calendar option in mind.<br />
	/// </summary>
	public TemplateOptionTextEditorViewModel(TemplateOptionTextEditor option, TemplateFileViewModel parent) : base(option, parent)
	{}
}
