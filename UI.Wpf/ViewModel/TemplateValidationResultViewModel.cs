/*
 * Copies the type, summary, rationale and instructions of one validation result into read-only
 * properties when it is constructed, so reassigning the source's properties later does not change
 * them.
 */
using System;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class TemplateValidationResultViewModel : BaseViewModel
    {
        public TemplateValidationResultViewModel(ValidationResult result)
        {
            Type = result.Type;
            Summary = result.Summary;
            Rationale = result.Rationale;
            Instructions = result.Instructions;
        }

        public string Instructions { get; }

        public string Rationale { get; }

        public string Summary { get; }

        public ValidationResultType Type { get; }
    }
}
