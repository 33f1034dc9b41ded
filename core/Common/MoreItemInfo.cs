using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>A cell that shows "+N more" for the items that did not fit, listed in its comment.</summary>
    public class MoreItemInfo
    {
        public MoreItemInfo(Range cell, ScheduleItemCell first)
        {
            Cell = cell;
            Items = new List<ScheduleItemCell> { first };
        }

        public Range Cell { get; }
        public List<ScheduleItemCell> Items { get; }
    }
}
