using System;

namespace Pribedex.PrintableCal.Common
{
    /// <summary>Facts about the assembly that defines a type.</summary>
    public class AssemblyInfoHelper
    {
        private readonly Type _type;

        public AssemblyInfoHelper(Type type)
        {
            _type = type;
        }

        /// <summary>The assembly's version, e.g. "2.1.0.0".</summary>
        public string AssemblyVersion => _type.Assembly.GetName().Version.ToString();
    }
}
