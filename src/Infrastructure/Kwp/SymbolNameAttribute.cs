using System;

namespace ZALVOLIX.Infrastructure.Kwp
{
    /// <summary>
    /// Names the native export that an FTDll delegate is bound to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Delegate)]
    internal sealed class SymbolNameAttribute : Attribute
    {
        public SymbolNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
