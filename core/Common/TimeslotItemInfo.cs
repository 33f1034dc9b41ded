using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>The worksheet rows and columns, first to last inclusive, that a template gives one item.</summary>
    public class TimeslotItemInfo
    {
        public IScheduleItem Item { get; set; }
        public int FirstRow { get; set; }
        public int LastRow { get; set; }
        public int FirstCol { get; set; }
        public int LastCol { get; set; }
    }
}
