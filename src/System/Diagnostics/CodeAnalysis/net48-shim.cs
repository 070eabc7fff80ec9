/*
 * Declares the attribute types the C# compiler looks for when it compiles required members, so
 * such code builds on .NET Framework 4.7.2. The file also defines enums in the LegacyCompat
 * namespace.
 */
namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// The compiler finds these attributes by full name. They are internal, so the copies stay
    /// inside this assembly.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    internal sealed class SetsRequiredMembersAttribute : System.Attribute { }
}
namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct | System.AttributeTargets.Property | System.AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    internal sealed class RequiredMemberAttribute : System.Attribute { }
    [System.AttributeUsage(System.AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    internal sealed class CompilerFeatureRequiredAttribute : System.Attribute
    {
        public CompilerFeatureRequiredAttribute(string featureName) { FeatureName = featureName; }
        public string FeatureName { get; }
    }
}
namespace LegacyCompat
{
    public enum ArgKind
    {
        ConstantOpCode,
        DefaultStruct,
        ScratchOut
    }
}
namespace LegacyCompat
{
    /// <summary>
    /// Members get underlying values in declaration order starting at 0, so reordering them changes
    /// any stored or compared numbers.
    /// </summary>
    public enum ReferenceStatus
    {
        Current,
        FixableKnownRule,
        UnknownUnresolved,
        AmbiguousKnownRule,
        AmbiguousUnknown
    }
    public enum StrategyKind
    {
        TrailingConstantArg,
        TrailingOutScratchArg,
        FieldRename,
        HarmonyDisambiguation,
        ReturnFieldExtraction,
        InsertedConstantArg,
        LiteralFieldInline,
        StructuralNullGuard
    }
}
