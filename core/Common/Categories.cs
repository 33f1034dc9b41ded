using System.Collections.Generic;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>The user's categories, which sources match against their items' categories by name.</summary>
    public static class Categories
    {
        public static List<ICategory> Collection { get; } = new List<ICategory>();
    }

    public class Category : ICategory
    {
        public Category(string name, IAppearance appearance)
        {
            Name = name;
            Appearance = appearance;
        }

        public string Name { get; }
        public IAppearance Appearance { get; }
    }
}
