using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Common.Validation;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>Base of every template: its style, options, validation rules and Word output options.</summary>
    public abstract class TemplateBase : ITemplate
    {
        protected TemplateBase(string style)
        {
            Style = style;
        }

        public string Style { get; }
        public List<ITemplateOption> TemplateOptions { get; } = new List<ITemplateOption>();
        public List<ValidationRule> ValidationRules { get; } = new List<ValidationRule>();
        public WordOptions WordOptions { get; } = new WordOptions();

        public abstract Image Icon { get; }

        public abstract void Generate(Workbook workbook, ICalendarCollection calendars, IStatus status);

        public List<ValidationResult> Validate(Workbook workbook)
        {
            return ValidationRules.Select(rule => rule.Validate(workbook)).ToList();
        }

        /// <summary>The value of the option with this label, or null when the template has no such option.</summary>
        public object GetTemplateOption(string label)
        {
            return TemplateOptions.FirstOrDefault(option => option.Label == label)?.Value;
        }
    }

    /// <summary>Page layout and cell padding for a calendar pasted into Word or PowerPoint.</summary>
    public class WordOptions
    {
        public bool IsOrientationPortrait { get; set; } = true;
        public bool AutoFitToPageWidth { get; set; }
        public float CellPaddingTopPts { get; set; }
        public float CellPaddingBottomPts { get; set; }
        public float CellPaddingLeftPts { get; set; }
        public float CellPaddingRightPts { get; set; }
    }
}
