/*
 * Declares an internal IsReadOnlyAttribute in System.Runtime.CompilerServices, a non-inherited
 * marker for classes, structs, interfaces, events and methods.
 */
#pragma warning disable
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Event | AttributeTargets.Method, Inherited = false)]
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
#pragma warning restore
