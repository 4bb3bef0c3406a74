namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared locally because .NET Framework 4.5 does not provide this attribute.
    /// </summary>
    internal sealed class IsReadOnlyAttribute : System.Attribute { }
}
