/*
 * Holds the result of checking one rule against a template workbook: a severity and three texts
 * for the user, all fixed at construction.
 */
namespace Pribedex.PrintableCal.Interfaces
{
    /// <summary>
    /// The three severities, from least to most serious.
    /// </summary>
    public enum ValidationResultType
    {
        Success,
        Warning,
        Error
    }

    /// <summary>The outcome of checking one validation rule against a template workbook.</summary>
    public class ValidationResult
    {
        /// <summary>
        /// The fields are read-only after construction.
        /// </summary>
        public ValidationResult(ValidationResultType type, string summary, string rationale, string instructions)
        {
            Type = type;
            Summary = summary;
            Rationale = rationale;
            Instructions = instructions;
        }

        public ValidationResultType Type { get; }
        public string Summary { get; }
        public string Rationale { get; }
        public string Instructions { get; }
    }
}
