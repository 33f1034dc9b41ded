using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>
    /// Where a layout (DayColumn, CalendarRow) puts one item: a block of cells counted from the
    /// top-left cell of the area, StartRow and StartColumn zero-based, Height and Width in cells.
    /// </summary>
    public class TimeSlotItem
    {
        public TimeSlotItem(IScheduleItem item, int startRow, int startColumn, int height, int width)
        {
            Item = item;
            StartRow = startRow;
            StartColumn = startColumn;
            Height = height;
            Width = width;
        }

        public IScheduleItem Item { get; }
        public int StartRow { get; }
        public int StartColumn { get; }
        public int Height { get; }
        public int Width { get; }
    }
}
