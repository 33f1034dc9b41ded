/*
 * Presents one template validation result, with its type, summary, rationale and instructions, as
 * read-only properties for binding.
 */
using System;
using Pribedex.PrintableCal.Interfaces;

namespace UI.Wpf.ViewModel
{
    public class TemplateValidationResultViewModel : BaseViewModel
    {
        public ValidationResultType Type { get; }

        public string Summary { get; }

        public string Rationale { get; }

        public string Instructions { get; }

        /// <summary>
        /// The values are read once here; later changes to the result are not reflected.
        /// </summary>
        public TemplateValidationResultViewModel(ValidationResult result)
        {
            Type = result.Type;
            Summary = result.Summary;
            Rationale = result.Rationale;
            Instructions = result.Instructions;
        }
    }
}
