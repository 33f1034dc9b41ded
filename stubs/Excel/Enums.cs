// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): enums, with Excel's numeric values.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlLineStyle { xlContinuous = 1, xlDash = -4115, xlDot = -4118, xlDouble = -4119, xlLineStyleNone = -4142 }

    /// <summary>
    /// Only the four outer edges are defined here; Excel's enum also has xlDiagonalDown 5,
    /// xlDiagonalUp 6, xlInsideVertical 11 and xlInsideHorizontal 12.
    /// </summary>
    public enum XlBordersIndex { xlEdgeLeft = 7, xlEdgeTop = 8, xlEdgeBottom = 9, xlEdgeRight = 10 }

    public enum XlBorderWeight { xlHairline = 1, xlThin = 2, xlMedium = -4138, xlThick = 4 }

    public enum XlHAlign { xlHAlignCenter = -4108, xlHAlignLeft = -4131, xlHAlignRight = -4152 }

    public enum XlVAlign { xlVAlignTop = -4160 }

    public enum XlInsertShiftDirection { xlShiftDown = -4121, xlShiftToRight = -4161 }

    public enum XlInsertFormatOrigin { xlFormatFromLeftOrAbove = 0, xlFormatFromRightOrBelow = 1 }

    public enum XlDeleteShiftDirection { xlShiftUp = -4162, xlShiftToLeft = -4159 }

    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }

    public enum XlColorIndex { xlColorIndexNone = -4142 }

    public enum XlFileFormat { xlXMLSpreadsheet = 46 }
}

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoFalse = 0, msoTrue = -1 }
}
