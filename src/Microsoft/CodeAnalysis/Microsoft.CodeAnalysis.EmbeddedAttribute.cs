/*
 * Declares Microsoft.CodeAnalysis.EmbeddedAttribute as an internal, single-use, non-inherited
 * marker for classes, structs, delegates, enums and interfaces, with warnings suppressed around
 * it.
 */
#pragma warning disable
using System;

namespace Microsoft.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Delegate | AttributeTargets.Enum | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]

    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute() { }
    }
}
#pragma warning restore
