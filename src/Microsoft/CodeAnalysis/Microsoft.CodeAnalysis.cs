namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Declared locally so code in this assembly can use this attribute by name.
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute { }
}
