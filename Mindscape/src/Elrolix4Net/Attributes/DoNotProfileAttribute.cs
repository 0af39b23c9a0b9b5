using System;

namespace Mindscape.Elrolix4Net.Attributes
{
    /// <summary>
    /// Marks a class or method that the profiler must not instrument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Constructor, Inherited = false)]
    public sealed class DoNotProfileAttribute : Attribute
    {
    }
}
