using System.Linq;
using Microsoft.Office.Interop.Excel;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common.Validation
{
    /// <summary>Where other named cells lie from a named cell.</summary>
    public enum Direction
    {
        Above,
        Below,
        Left,
        Right,
        SameRow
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

    /// <summary>
    /// Other named cells lie in a direction from a named cell: directly above or below it in its
    /// column, left or right of it in its row, or anywhere on its row.
    /// </summary>
    public class CellPositionValidation : ValidationRule
    {
        private readonly string _name;
        private readonly Direction _direction;
        private readonly string[] _others;
        private readonly int _offset;
        private readonly bool _inLine;

        public CellPositionValidation(string name, Direction direction, string[] others, string message, ValidationResultType resultType = ValidationResultType.Error)
            : this(name, direction, others, 1, direction != Direction.SameRow, message, resultType)
        {
        }

        /// <summary>Each other cell lies at least offset rows or columns in the direction, and on the named cell's row or column when inLine.</summary>
        protected CellPositionValidation(string name, Direction direction, string[] others, int offset, bool inLine, string message, ValidationResultType resultType)
            : base(message, resultType)
        {
            _name = name;
            _direction = direction;
            _others = others;
            _offset = offset;
            _inLine = inLine;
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
                int rowsDown = other.Row - cell.Row, columnsRight = other.Column - cell.Column;
                bool isPlaced;
                switch (_direction)
                {
                    case Direction.Above:
                        isPlaced = -rowsDown >= _offset && (!_inLine || columnsRight == 0);
                        break;
                    case Direction.Below:
                        isPlaced = rowsDown >= _offset && (!_inLine || columnsRight == 0);
                        break;
                    case Direction.Left:
                        isPlaced = -columnsRight >= _offset && (!_inLine || rowsDown == 0);
                        break;
                    case Direction.Right:
                        isPlaced = columnsRight >= _offset && (!_inLine || rowsDown == 0);
                        break;
                    default:
                        isPlaced = rowsDown == 0;
                        break;
                }
                if (!isPlaced)
                {
                    string where = _direction == Direction.SameRow ? "on the row of"
                        : (_offset > 1 ? "at least " + _offset + " cells " : "") + _direction.ToString().ToLowerInvariant();
                    return Failed(string.Format("'{0}' is not {1} '{2}'.", otherName, where, _name),
                        string.Format("Move the name '{0}' so that it lies {1} '{2}'.", otherName, where, _name));
                }
            }
            return Passed();
        }
    }

    /// <summary>Another named cell lies at least a number of rows or columns in a direction from a named cell.</summary>
    public class CellOffsetValidation : CellPositionValidation
    {
        public CellOffsetValidation(string name, int offset, Direction direction, string other, string message, ValidationResultType resultType = ValidationResultType.Error)
            : base(name, direction, new[] { other }, offset, false, message, resultType)
        {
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
