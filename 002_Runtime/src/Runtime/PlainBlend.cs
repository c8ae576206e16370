namespace DorlaLix.Runtime
{
    /// <summary>How a plain single-colour material blends: cutout, alpha, additive or multiply.</summary>
    public enum PlainBlend
    {
        Opaque,
        Alpha,
        Additive,
        Multiply,
        /// <summary>Not a blend of its own: the cutout, under the name aq.water refuses.</summary>
        None = Opaque,
    }
}
