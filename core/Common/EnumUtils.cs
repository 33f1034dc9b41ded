using System;
using System.ComponentModel;
using System.Reflection;

namespace Pribedex.PrintableCal.Common
{
    public static class EnumUtils
    {
        /// <summary>The value's [Description], or its name when it has none.</summary>
        public static string GetDescription(this Enum value)
        {
            var description = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            return description?.Description ?? value.ToString();
        }
    }
}
