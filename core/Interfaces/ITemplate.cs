using System.Collections.Generic;
using System.Drawing;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Common.Validation;

namespace Pribedex.PrintableCal.Interfaces
{
    /// <summary>
    /// A calendar template: a MEF export that fills a workbook, opened from a template file, with
    /// the items of the selected calendars.
    /// </summary>
    public interface ITemplate
    {
        string Style { get; }
        Image Icon { get; }
        List<ITemplateOption> TemplateOptions { get; }
        List<ValidationRule> ValidationRules { get; }
        WordOptions WordOptions { get; }

        /// <summary>Checks every validation rule against a workbook opened from a template file.</summary>
        List<ValidationResult> Validate(Workbook workbook);

        void Generate(Workbook workbook, ICalendarCollection calendars, IStatus status);
    }

    /// <summary>MEF metadata of a template export.</summary>
    public interface ITemplateType
    {
        string Style { get; }
    }

    /// <summary>An option the user sets before a calendar is generated.</summary>
    public interface ITemplateOption
    {
        string Label { get; }
        object Value { get; set; }
        object DefaultValue { get; }
        bool IsDefault { get; }
        bool IsPersistent { get; }
        string DependencyLabel { get; }
        object DependencyValue { get; }
        void ResetValue();
    }
}
