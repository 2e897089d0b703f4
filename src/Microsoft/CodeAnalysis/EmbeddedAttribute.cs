using System;

// ReSharper disable once CheckNamespace
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Declared locally because the targeted framework does not provide this type.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute() { }
    }
}
