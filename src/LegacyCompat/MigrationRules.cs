/*
 * Declares immutable data records that describe API migration rules and the result of looking up
 * one referenced member against them. A MigrationRule gathers the old target, the new call shape,
 * guards and evidence into one object built with an object initializer. Its required members must
 * be set, while the rest may stay null or zero. A ReferenceFinding pairs a member description and
 * a status with the rule that matched, if any.
 */
using System.Collections.Generic;

namespace LegacyCompat
{
    /// <summary>
    /// Describes one argument of the rewritten call; ConstantOpCodeName defaults to null, so a
    /// caller may leave it out.
    /// </summary>
    public record NewArgSpec(ArgKind Kind, string TypeFullName, string? ConstantOpCodeName = null);

    // A declarative rule: one unit of API divergence between the old and
    // new game versions, and how a call site is moved from one to the other.
    public record MigrationRule
    {
        // -------------------- identity -----------------------------------
        public required string RuleId { get; init; }
        /// <summary>
        /// RuleId and Strategy are required members, so the compiler rejects any initializer that
        /// omits either one.
        /// </summary>
        public required StrategyKind Strategy { get; init; }

        // -------------------- OLD target ---------------------------------
        public string? DeclaringTypeName { get; init; }
        public string? MemberName { get; init; }
        public List<string>? OldParamTypeFullNames { get; init; }

        /// <summary>
        /// NewParamCount and InsertionIndex are plain ints, so a rule that never sets them holds
        /// zero rather than null.
        /// </summary>
        public int NewParamCount { get; init; }

        // Constants / locals emitted just before the rewritten call.
        public List<NewArgSpec>? NewTrailingArgs { get; init; }

        public int InsertionIndex { get; init; }

        // -------------------- fields -------------------------------------
        public string? OldFieldName { get; init; }
        public string? NewFieldName { get; init; }
        public string? ExpectedFieldTypeFullName { get; init; }

        // For ReturnTypeWrap rules.
        public string? OldReturnTypeFullName { get; init; }
        public string? ExtractFieldName { get; init; }

        // -------------------- project coupling ---------------------------
        public string? RequiresPatchClassFullName { get; init; }
        /// <summary>
        /// Init accessors fix this array reference after construction, but the elements inside the
        /// array can still be changed.
        /// </summary>
        public string[]? ChosenOverloadParamTypeFullNames { get; init; }

        // -------------------- assembly requirement guard -----------------
        public string? RequiresAssemblyName { get; init; }
        public string[]? RequiresAssemblyVersions { get; init; }

        // -------------------- null guard ---------------------------------
        public string? GuardComponentTypeFullName { get; init; }
        public string? GuardFirstDereferenceFieldName { get; init; }

        // -------------------- pass-through description -------------------
        public required string OldApiSignature { get; init; }
        public required string NewApiSignature { get; init; }
        public required string TransformationDescription { get; init; }

        // -------------------- evidence reason chain ----------------------
        public required string EvidenceReason { get; init; }
        public required string VerifiedAgainstValheimBuild { get; init; }

        // -------------------- extractor flags ----------------------------
        public required bool IsGeneric { get; init; }

        public string? Notes { get; init; }
    }

    /// <summary>
    /// MatchedRule is nullable, so a finding can record a status without any rule attached.
    /// </summary>
    public record ReferenceFinding(string MemberDescription, ReferenceStatus Status, MigrationRule? MatchedRule = null);
}
