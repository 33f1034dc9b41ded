using System.Collections.Generic;
using System.Linq;
using Pribedex.PrintableCal.Common;

namespace Pribedex.PrintableCal.Data
{
    public class PaperInfo
    {
        public PaperInfo(PaperSize type, float width, float height)
        {
            Type = type;
            Width = width;
            Height = height;
        }

        public PaperSize Type { get; }

        /// <summary>The page's width in points, upright.</summary>
        public float Width { get; }

        /// <summary>The page's height in points, upright.</summary>
        public float Height { get; }

        /// <summary>The name the paper-size list shows.</summary>
        public override string ToString() => Type.GetDescription();
    }

    /// <summary>The paper sizes a calendar can be made for, one PaperInfo each, with its size in points (72 an inch).</summary>
    public static class PaperSizes
    {
        public static IEnumerable<PaperInfo> All { get; } = new List<PaperInfo>
        {
            new PaperInfo(PaperSize.Letter, 612, 792),
            new PaperInfo(PaperSize.Legal, 612, 1008),
            new PaperInfo(PaperSize.Tabloid, 792, 1224),
            new PaperInfo(PaperSize.A3, 841.9f, 1190.6f),
            new PaperInfo(PaperSize.A4, 595.3f, 841.9f),
            new PaperInfo(PaperSize.A5, 419.5f, 595.3f)
        };

        public static PaperInfo Get(PaperSize paperSize) => All.First(paper => paper.Type == paperSize);
    }
}
