using System;
using System.Collections.Generic;
using System.Linq;
using Pribedex.PrintableCal.Common;

namespace Pribedex.PrintableCal.Data
{
    public class PaperInfo
    {
        public PaperInfo(PaperSize type)
        {
            Type = type;
        }

        public PaperSize Type { get; }

        /// <summary>The name the paper-size list shows.</summary>
        public override string ToString() => Type.GetDescription();
    }

    /// <summary>The paper sizes a calendar can be made for, one PaperInfo each.</summary>
    public static class PaperSizes
    {
        public static IEnumerable<PaperInfo> All { get; } = Enum.GetValues(typeof(PaperSize)).Cast<PaperSize>().Select(size => new PaperInfo(size)).ToList();

        public static PaperInfo Get(PaperSize paperSize) => All.First(paper => paper.Type == paperSize);
    }
}
