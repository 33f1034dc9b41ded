using System.Linq;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common.Validation
{
    public enum Direction
    {
        Below
    }

    /// <summary>A rule that a template file must follow for its template to generate from it.</summary>
    public abstract class ValidationRule
    {
        protected ValidationRule(string message, ValidationResultType resultType)
        {
            Message = message;
            ResultType = resultType;
        }

        /// <summary>Why the rule exists.</summary>
        public string Message { get; }

        /// <summary>The result's type when the rule fails.</summary>
        public ValidationResultType ResultType { get; }

        public abstract ValidationResult Validate(Workbook workbook);

        protected ValidationResult Passed()
        {
            return new ValidationResult(ValidationResultType.Success, "", Message, "");
        }

        protected ValidationResult Failed(string summary, string instructions)
        {
            return new ValidationResult(ResultType, summary, Message, instructions);
        }

        /// <summary>The cell a name refers to, at workbook level or on any sheet, or null when it is not defined.</summary>
        protected static Range FindNamedRange(Workbook workbook, string name)
        {
            Range range = ExcelUtils.GetNamedRange(workbook.Names, name);
            for (int i = 1; range == null && i <= workbook.Sheets.Count; i++)
                range = ExcelUtils.GetNamedRange(((Worksheet)workbook.Sheets[i]).Names, name);
            return range;
        }
    }

    /// <summary>The template defines a name.</summary>
    public class NamedCellValidation : ValidationRule
    {
        private readonly string _name;

        public NamedCellValidation(string name, string message, ValidationResultType resultType = ValidationResultType.Error)
            : base(message, resultType)
        {
            _name = name;
        }

        public override ValidationResult Validate(Workbook workbook)
        {
            if (FindNamedRange(workbook, _name) != null) return Passed();
            return Failed(string.Format("The name '{0}' is not defined.", _name),
                string.Format("Select the cell and type '{0}' into the Name Box, or define it through Formulas > Name Manager.", _name));
        }
    }

    /// <summary>Other named cells lie in a direction from a named cell.</summary>
    public class CellPositionValidation : ValidationRule
    {
        private readonly string _name;
        private readonly Direction _direction;
        private readonly string[] _others;

        public CellPositionValidation(string name, Direction direction, string[] others, string message, ValidationResultType resultType = ValidationResultType.Error)
            : base(message, resultType)
        {
            _name = name;
            _direction = direction;
            _others = others;
        }

        public override ValidationResult Validate(Workbook workbook)
        {
            Range cell = FindNamedRange(workbook, _name);
            // A missing name is reported by its NamedCellValidation.
            if (cell == null) return Passed();
            foreach (string otherName in _others)
            {
                Range other = FindNamedRange(workbook, otherName);
                if (other == null) continue;
                bool isPlaced = other.Row > cell.Row && other.Column == cell.Column;
                if (!isPlaced)
                    return Failed(string.Format("'{0}' is not {1} '{2}'.", otherName, _direction.ToString().ToLowerInvariant(), _name),
                        string.Format("Move the name '{0}' so that it lies {1} '{2}'.", otherName, _direction.ToString().ToLowerInvariant(), _name));
            }
            return Passed();
        }
    }

    /// <summary>The template holds at most a number of worksheets.</summary>
    public class WorksheetCountValidation : ValidationRule
    {
        private readonly int _count;

        public WorksheetCountValidation(int count, string message, ValidationResultType resultType = ValidationResultType.Error)
            : base(message, resultType)
        {
            _count = count;
        }

        public override ValidationResult Validate(Workbook workbook)
        {
            if (workbook.Sheets.Count <= _count) return Passed();
            return Failed(string.Format("The template has {0} worksheets; {1} expected.", workbook.Sheets.Count, _count),
                "Delete the worksheets that the template does not use.");
        }
    }
}
