/*
 * Checks one static `void (ZNetScene)` method for an exact compiled instruction sequence and, when
 * that sequence lacks a null check after `AddComponent<T>`, inserts a five-instruction guard that
 * returns early. `Analyze` resolves the target from a `MigrationRule` and classifies it; it calls
 * `MatchShape` twice, once for the unguarded layout and once for the guarded one. `Apply` acts
 * only on an `Unguarded` result and inserts before the `nop` that `MatchShape` located. It then
 * checks the instruction count, runs `ValidateBody` as a stack simulation over the changed body,
 * and requires a fresh `Analyze` to report `AlreadyGuarded`. `AddScanFindings` runs the same
 * analysis for every structural-guard rule and turns each outcome into a `ReferenceFinding`,
 * without changing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MethodBody = Mono.Cecil.Cil.MethodBody;
using OpCode = Mono.Cecil.Cil.OpCode;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace LegacyCompat
{
    /// <summary>
    /// A structurally guarded migration for a static <c>void (ZNetScene)</c>
    /// method. In that method a component is fetched with
    /// <c>GetComponent&lt;T&gt;</c> and, when missing, created with
    /// <c>AddComponent&lt;T&gt;</c>. A later field store on that component
    /// has no null check. The rewrite adds an early return when the component
    /// is still null after <c>AddComponent</c>.
    ///
    /// This transform does NOT patch by method name. It verifies the complete
    /// expected compiled shape (every instruction of the anchor must match)
    /// and the expected signature. It validates the whole body after the
    /// change and re-analyses the module to prove the guard is now present.
    /// Any deviation is <see cref="Outcome.Refused"/> and nothing is changed:
    /// a wrong count of anchors, different local slots, an unexpected branch
    /// target or an unreviewed assembly version. A body that does not
    /// validate after the change throws.
    /// </summary>
    public static class StructuralNullGuard
    {
        /// <summary>
        /// Only `Unguarded` makes `Apply` change the body; every other outcome leaves the method
        /// untouched.
        /// </summary>
        public enum Outcome
        {
            /// <summary>The rule's assembly, type or method is not present.</summary>
            NotApplicable,
            /// <summary>The exact vanilla shape is present; the fix is needed.</summary>
            Unguarded,
            /// <summary>The guarded shape is already present; nothing to do.</summary>
            AlreadyGuarded,
            /// <summary>The target exists but does not match the reviewed shape.</summary>
            Refused,
        }

        /// <summary>
        /// `InsertionIndex` stays -1 unless the anchor matched; it is the index of the `nop` in
        /// front of which the guard goes (unguarded) or the `nop` the guard skips to (guarded).
        /// </summary>
        public record Analysis(Outcome Outcome, string Detail,
            MethodDefinition? Method = null, int InsertionIndex = -1);

        /// <summary>
        /// ldloc ldnull call(op_Inequality) brtrue.s ret — the instructions
        /// the guard adds.
        /// </summary>
        private const int GuardLength = 5;

        /// <summary>
        /// Checks run from cheapest to most specific, and the first failure wins, so the `Detail`
        /// text always names a single reason.
        /// </summary>
        public static Analysis Analyze(ModuleDefinition module, MigrationRule rule)
        {
            // A module with no assembly has no name to compare, so it is reported as not
            // applicable rather than refused.
            var assemblyName = module.Assembly?.Name;
            if (assemblyName == null
                || assemblyName.Name != rule.RequiresAssemblyName)
            {
                return new Analysis(Outcome.NotApplicable, "different assembly");
            }

            // `GetTypes` also yields nested types, so a nested patch class can match by its full
            // name.
            var type = module.GetTypes()
                .FirstOrDefault(t => t.FullName == rule.RequiresPatchClassFullName);
            if (type is null)
            {
                return new Analysis(Outcome.NotApplicable, "guarded type not present");
            }
            var methods = type.Methods.Where(m => m.Name == rule.MemberName).ToList();
            if (methods.Count == 0)
            {
                return new Analysis(Outcome.NotApplicable, "guarded method not present");
            }

            // The version gate runs only after the type and method were found, so an unrelated
            // assembly is never reported as `Refused`. A rule with no reviewed versions refuses
            // every version. The comparison uses the string form of the assembly version.
            if (rule.RequiresAssemblyVersions is null
                || !rule.RequiresAssemblyVersions.Contains(assemblyName.Version.ToString()))
            {
                return new Analysis(Outcome.Refused,
                    $"assembly version {assemblyName.Version} != reviewed " +
                    string.Join(" / ", rule.RequiresAssemblyVersions ?? Array.Empty<string>()));
            }
            // Overloads sharing the name are refused rather than guessed between.
            if (methods.Count != 1)
            {
                return new Analysis(Outcome.Refused,
                    $"{methods.Count} methods named {rule.MemberName} (expected exactly 1)");
            }

            var method = methods[0];
            if (!method.HasBody)
            {
                return new Analysis(Outcome.Refused, "method has no body", Method: method);
            }
            // The parameter type is compared by simple name only, without its namespace.
            if (!method.IsStatic || method.ReturnType.FullName != "System.Void"
                || method.Parameters.Count != 1
                || method.Parameters[0].ParameterType.Name != "ZNetScene")
            {
                return new Analysis(Outcome.Refused,
                    "method signature is not static void (ZNetScene)", Method: method);
            }
            // Exception handlers are refused here because `ValidateBody` cannot simulate them, so
            // `Apply` could never validate such a body.
            if (method.Body.HasExceptionHandlers)
            {
                return new Analysis(Outcome.Refused, "method has exception handlers", Method: method);
            }

            var il = method.Body.Instructions;
            var guardType = rule.GuardComponentTypeFullName!;
            var gcIndexes = IndexesOfGenericCall(il, "GetComponent", guardType);
            var acIndexes = IndexesOfGenericCall(il, "AddComponent", guardType);
            // Exactly one call of each is required, so the anchor found at `gcIndexes[0]` is the
            // only candidate and no other call site is left unpatched.
            if (gcIndexes.Count != 1 || acIndexes.Count != 1)
            {
                return new Analysis(Outcome.Refused,
                    $"expected exactly one GetComponent<{guardType}> and one " +
                    $"AddComponent<{guardType}>, found {gcIndexes.Count}/{acIndexes.Count}",
                    Method: method);
            }

            // The unguarded shape is tried first. Its failure reason is kept because it is the one
            // reported when the guarded shape does not match either.
            string? unguardedFailure = MatchShape(method, gcIndexes[0], guarded: false, rule,
                out int unguardedInsertion);
            if (unguardedFailure is null)
            {
                return new Analysis(Outcome.Unguarded,
                    "exact anchor matches; guard absent",
                    Method: method, InsertionIndex: unguardedInsertion);
            }
            // Same anchor, with every index after `stloc V` shifted by the five guard
            // instructions.
            if (MatchShape(method, gcIndexes[0], guarded: true, rule,
                    out int guardedInsertion) is null)
            {
                return new Analysis(Outcome.AlreadyGuarded,
                    "exact anchor matches; guard present",
                    Method: method, InsertionIndex: guardedInsertion);
            }
            return new Analysis(Outcome.Refused, "anchor mismatch — " + unguardedFailure, Method: method);
        }

        /// <summary>
        /// Matches the anchor around the <c>GetComponent&lt;T&gt;</c> call
        /// instruction by instruction. Returns null when it is the vanilla
        /// (unguarded) or, with <paramref name="guarded"/>, the guarded shape;
        /// otherwise the first reason it does not match. Expected shape:
        /// <code>
        ///   ldloc X; callvirt GetComponent&lt;T&gt;; stloc V;
        ///   ldloc V; ldnull; call op_Equality; stloc C; ldloc C; brfalse TAIL;
        ///   nop; ldloc X; callvirt AddComponent&lt;T&gt;; stloc V;
        ///   (guarded: ldloc V; ldnull; call op_Inequality; brtrue.s NOP; ret;)
        /// NOP: nop;
        /// TAIL: ldloc X; callvirt get_transform; ldstr "SpawnPoint";
        ///   call FindChildRecursive; stloc S;
        ///   ldloc V; ldloc S; ldnull; call op_Inequality; brtrue FOUND;
        ///   ldloc X; callvirt get_transform; br STORE;
        /// FOUND: ldloc S;
        /// STORE: stfld T::field;
        /// </code>
        /// </summary>
        private static string? MatchShape(MethodDefinition method, int gc, bool guarded,
            MigrationRule rule, out int insertion)
        {
            var il = method.Body.Instructions;
            var guardType = rule.GuardComponentTypeFullName!;
            // `delta` moves every index after the `AddComponent` block, so one routine matches
            // both layouts.
            int delta = guarded ? GuardLength : 0;

            // Unguarded: `gc+12` is the `nop` and `gc+13` starts the tail. Guarded: the guard
            // fills `gc+12..gc+16`, the `nop` is `gc+17` and the tail starts at `gc+18`. The final
            // `stfld` is always 14 past the tail start.
            int branchLoad = gc + 13 + delta;
            int loadDest = branchLoad + 14;
            insertion = -1;
            // Both ends are bounded here: `gc-1` is the first index read and `loadDest` the last,
            // so no later indexing can run out of range.
            if (gc - 1 < 0 || loadDest >= il.Count)
            {
                return "method too short for the anchor";
            }

            // `x` is the receiver local loaded just before `GetComponent`; it must be reloaded at
            // `gc+9` and in the tail.
            int x = LocalIndex(il[gc - 1], load: true);
            if (x < 0)
            {
                return "no ldloc before GetComponent";
            }
            if (method.Body.Variables[x].VariableType.FullName != "UnityEngine.GameObject")
            {
                return "receiver local is not a GameObject";
            }
            if (il[gc].OpCode != OpCodes.Callvirt)
            {
                return "GetComponent is not callvirt";
            }
            // `v` is the component local. `Apply` reloads it with `ldloc.s`, which takes a
            // one-byte index, so indexes above 255 are refused.
            int v = LocalIndex(il[gc + 1], load: false);
            if (v < 0)
            {
                return "GetComponent result is not stored to a local";
            }
            if (method.Body.Variables[v].VariableType.FullName != guardType)
            {
                return "stored local is not the component type";
            }
            if (v > byte.MaxValue)
            {
                return "local index does not fit ldloc.s";
            }

            // -- the V == null test --
            if (LocalIndex(il[gc + 2], load: true) != v)
            {
                return "== null test does not load V";
            }
            if (il[gc + 3].OpCode != OpCodes.Ldnull)
            {
                return "== null test: no ldnull";
            }
            if (!IsCall(il[gc + 4], OpCodes.Call, "UnityEngine.Object", "op_Equality", 2))
            {
                return "== null test: not UnityEngine.Object::op_Equality";
            }
            // The compiler stores the comparison in a temporary and reloads it at once; both must
            // name the same slot `t`.
            int t = LocalIndex(il[gc + 5], load: false);
            if (t < 0 || LocalIndex(il[gc + 6], load: true) != t)
            {
                return "comparison result temp mismatch";
            }
            // In the guarded layout `brLoad` is shifted too, so `brfalse` must still jump past the
            // whole if-block, guard included, to the tail.
            var brLoad = il[branchLoad];
            if (!IsBranchTo(il[gc + 7], conditionalTrue: false, conditionalFalse: true,
                    unconditional: false, brLoad))
            {
                return "brfalse does not target the tail";
            }
            if (il[gc + 8].OpCode != OpCodes.Nop)
            {
                return "no nop after brfalse";
            }

            // -- the AddComponent fallback --
            if (LocalIndex(il[gc + 9], load: true) != x)
            {
                return "AddComponent receiver differs from GetComponent receiver";
            }
            // The `AddComponent` call must sit exactly at `gc+10` with the same single type
            // argument; the count check in `Analyze` alone does not fix its position.
            if (il[gc + 10].OpCode != OpCodes.Callvirt
                || il[gc + 10].Operand is not GenericInstanceMethod ac
                || ac.ElementMethod.Name != "AddComponent"
                || ac.GenericArguments.Count != 1
                || ac.GenericArguments[0].FullName != guardType)
            {
                return "AddComponent<T> not at expected position";
            }
            if (LocalIndex(il[gc + 11], load: false) != v)
            {
                return "AddComponent result not stored to the same local V";
            }

            // This `nop` is both where the guard is inserted and where the guard's `brtrue.s`
            // lands, so it is read before the guarded checks use it as a branch target.
            var nopAtInsertion = il[gc + 12 + delta];
            if (guarded)
            {
                // The guard must be the exact sequence `Apply` emits: load V, compare with null by
                // `op_Inequality`, skip the `ret` when not null.
                if (LocalIndex(il[gc + 12], load: true) != v)
                {
                    return "guard: ldloc V missing";
                }
                if (il[gc + 13].OpCode != OpCodes.Ldnull)
                {
                    return "guard: ldnull missing";
                }
                if (!IsCall(il[gc + 14], OpCodes.Call, "UnityEngine.Object", "op_Inequality", 2))
                {
                    return "guard: op_Inequality missing";
                }
                if (!IsBranchTo(il[gc + 15], conditionalTrue: true, conditionalFalse: false,
                        unconditional: false, nopAtInsertion))
                {
                    return "guard: brtrue.s does not skip the ret";
                }
                if (il[gc + 16].OpCode != OpCodes.Ret)
                {
                    return "guard: ret missing";
                }
            }
            if (nopAtInsertion.OpCode != OpCodes.Nop)
            {
                return "no nop at the insertion point";
            }
            // Set only after every check up to the `nop` has passed; an earlier return leaves it
            // at -1.
            insertion = gc + 12 + delta;

            // -- the tail after the if block --
            int tail = branchLoad;
            // Tail: `FindChildRecursive(X.transform, "SpawnPoint")` is stored in S, then `V.field
            // = S != null ? S : X.transform`. This store is the first dereference of V the guard
            // protects.
            if (LocalIndex(il[tail], load: true) != x)
            {
                return "tail: ldloc X";
            }
            if (!IsCall(il[tail + 1], OpCodes.Callvirt, "UnityEngine.GameObject", "get_transform", 0))
            {
                return "tail: get_transform";
            }
            if (il[tail + 2].OpCode != OpCodes.Ldstr || (string)il[tail + 2].Operand! != "SpawnPoint")
            {
                return "tail: ldstr \"SpawnPoint\"";
            }
            if (il[tail + 3].OpCode != OpCodes.Call
                || il[tail + 3].Operand is not MethodReference fcr
                || fcr.Name != "FindChildRecursive"
                || fcr.DeclaringType.FullName != rule.RequiresPatchClassFullName
                || fcr.Parameters.Count != 2)
            {
                return "tail: FindChildRecursive";
            }
            int s = LocalIndex(il[tail + 4], load: false);
            if (s < 0)
            {
                return "tail: stloc S";
            }
            if (LocalIndex(il[tail + 5], load: true) != v)
            {
                return "tail: ldloc V (the object the field store targets)";
            }
            if (LocalIndex(il[tail + 6], load: true) != s)
            {
                return "tail: ldloc S";
            }
            if (il[tail + 7].OpCode != OpCodes.Ldnull)
            {
                return "tail: ldnull";
            }
            if (!IsCall(il[tail + 8], OpCodes.Call, "UnityEngine.Object", "op_Inequality", 2))
            {
                return "tail: op_Inequality";
            }
            // `brtrue` must land on `ldloc S` at `tail+13` and `br` on the `stfld` at `tail+14`,
            // so both arms reach the store with V plus one value on the stack.
            if (!IsBranchTo(il[tail + 9], conditionalTrue: true, conditionalFalse: false,
                    unconditional: false, il[tail + 13]))
            {
                return "tail: brtrue -> ldloc S";
            }
            if (LocalIndex(il[tail + 10], load: true) != x)
            {
                return "tail: ldloc X (fallback)";
            }
            if (!IsCall(il[tail + 11], OpCodes.Callvirt, "UnityEngine.GameObject", "get_transform", 0))
            {
                return "tail: fallback get_transform";
            }
            if (!IsBranchTo(il[tail + 12], conditionalTrue: false, conditionalFalse: false,
                    unconditional: true, il[tail + 14]))
            {
                return "tail: br -> stfld";
            }
            if (LocalIndex(il[tail + 13], load: true) != s)
            {
                return "tail: ldloc S (found)";
            }
            if (il[tail + 14].OpCode != OpCodes.Stfld
                || il[tail + 14].Operand is not FieldReference stfld
                || stfld.Name != rule.GuardFirstDereferenceFieldName
                || stfld.DeclaringType.FullName != guardType)
            {
                return "tail: stfld T::" + rule.GuardFirstDereferenceFieldName;
            }

            // -- no other branch may target the insertion point --
            for (int i = 0; i < il.Count; i++)
            {
                if (guarded && i == gc + 15)
                {
                    continue;
                }
                if (il[i].Operand is Instruction target && target == nopAtInsertion)
                {
                    return $"instruction {i} branches to the insertion point";
                }
                if (il[i].Operand is Instruction[] sw
                    && sw.Any(z => z == nopAtInsertion))
                {
                    return $"switch at {i} targets the insertion point";
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the indexes of every call to a single-argument generic method with this name,
        /// declared on `UnityEngine.GameObject` and instantiated with `typeArg`. The opcode is not
        /// checked, so any instruction carrying such a method operand counts.
        /// </summary>
        private static List<int> IndexesOfGenericCall(Mono.Collections.Generic.Collection<Instruction> il,
            string name, string typeArg)
        {
            var hits = new List<int>();
            for (int i = 0; i < il.Count; i++)
            {
                if (il[i].Operand is not GenericInstanceMethod gim
                    || gim.ElementMethod.Name != name)
                {
                    continue;
                }
                if (gim.ElementMethod.DeclaringType.FullName != "UnityEngine.GameObject")
                {
                    continue;
                }
                if (gim.GenericArguments.Count != 1 || gim.GenericArguments[0].FullName != typeArg)
                {
                    continue;
                }
                hits.Add(i);
            }
            return hits;
        }

        /// <summary>Local index of a ldloc/stloc in any of its forms,
        /// -1 for anything else.</summary>
        private static int LocalIndex(Instruction i, bool load)
        {
            // `load` chooses the `ldloc` family or the `stloc` family. A load passed with `load:
            // false` returns -1, as does any non-local instruction. For example, `ldloc.2` yields
            // 2, and `ldloc.s` on slot 7 yields 7 from its `VariableDefinition` operand.
            var oc = i.OpCode;
            if (load)
            {
                if (oc == OpCodes.Ldloc_0) return 0;
                if (oc == OpCodes.Ldloc_1) return 1;
                if (oc == OpCodes.Ldloc_2) return 2;
                if (oc == OpCodes.Ldloc_3) return 3;
                if (oc == OpCodes.Ldloc || oc == OpCodes.Ldloc_S)
                    return ((VariableDefinition)i.Operand!).Index;
            }
            else
            {
                if (oc == OpCodes.Stloc_0) return 0;
                if (oc == OpCodes.Stloc_1) return 1;
                if (oc == OpCodes.Stloc_2) return 2;
                if (oc == OpCodes.Stloc_3) return 3;
                if (oc == OpCodes.Stloc || oc == OpCodes.Stloc_S)
                    return ((VariableDefinition)i.Operand!).Index;
            }
            return -1;
        }

        /// <summary>
        /// Generic instantiations are excluded, so only plain calls such as `op_Equality` or
        /// `get_transform` match. Declaring type, name, parameter count and exact opcode must all
        /// agree.
        /// </summary>
        private static bool IsCall(Instruction i, OpCode oc, string declType, string name, int paramCount)
            => i.OpCode == oc && i.Operand is MethodReference m
                && m is not GenericInstanceMethod
                && m.DeclaringType.FullName == declType
                && m.Name == name && m.Parameters.Count == paramCount;

        /// <summary>
        /// Each flag admits one opcode family in both its long and short form. The target must be
        /// the same `Instruction` object, not merely an equal-looking one.
        /// </summary>
        private static bool IsBranchTo(Instruction i, bool conditionalTrue, bool conditionalFalse,
            bool unconditional, Instruction target)
        {
            bool op =
                (conditionalTrue && (i.OpCode == OpCodes.Brtrue || i.OpCode == OpCodes.Brtrue_S))
                || (conditionalFalse && (i.OpCode == OpCodes.Brfalse || i.OpCode == OpCodes.Brfalse_S))
                || (unconditional && (i.OpCode == OpCodes.Br || i.OpCode == OpCodes.Br_S));
            // Reference equality is what makes a branch count as pointing at a specific anchor
            // instruction, such as the tail's first `ldloc X`.
            return op && ReferenceEquals(i.Operand, target);
        }

        public static void AddScanFindings(ModuleDefinition mod, List<ReferenceFinding> findings)
        {
            // Only rules whose strategy is `StructuralNullGuard` are analysed, and the module is
            // never modified here.
            foreach (var rule in Rules.All.Where(r => r.Strategy == StrategyKind.StructuralNullGuard))
            {
                var result = Analyze(mod, rule);
                var label = $"[STRUCTURAL GUARD {rule.RuleId}] " +
                    $"{rule.RequiresPatchClassFullName}::{rule.MemberName} — {result.Detail}";
                // `NotApplicable` has no case, so a module the rule does not target adds no
                // finding at all.
                switch (result.Outcome)
                {
                    case Outcome.Unguarded:
                        findings.Add(new(label, ReferenceStatus.FixableKnownRule, rule));
                        break;
                    case Outcome.AlreadyGuarded:
                        findings.Add(new(label, ReferenceStatus.Current));
                        break;
                    case Outcome.Refused:
                        // A refused target is reported as unresolved with the refusal reason in
                        // the label, so the scan output shows why it will be left alone.
                        findings.Add(new(label + "  [REFUSED: nothing will be changed for " +
                            "this method]", ReferenceStatus.UnknownUnresolved));
                        break;
                }
            }
        }

        /// <summary>
        /// Inserts the guard <c>ldloc V; ldnull; call op_Inequality; brtrue.s
        /// nop; ret</c> (5 instructions) in front of the <c>nop</c> that
        /// follows <c>stloc V</c> of the <c>AddComponent</c> result. The branch
        /// skips the early <c>ret</c> when the component is not null and so
        /// continues on the vanilla path. Returns 0 when the method is not in
        /// the unguarded shape. Throws
        /// <see cref="RuleEngine.UnsupportedTransformException"/> when the
        /// instruction count, the body validation or the re-analysis after
        /// the insertion does not come out as expected.
        /// </summary>
        public static int Apply(ModuleDefinition module, MigrationRule rule)
        {
            // The analysis is rerun here rather than trusted from a scan, so `Apply` always acts
            // on the current body. An already-guarded method returns 0, so calling `Apply` twice
            // does not insert the guard twice.
            var analysis = Analyze(module, rule);
            if (analysis.Outcome != Outcome.Unguarded)
            {
                return 0; // nothing to do
            }
            var method = analysis.Method!;
            var il = method.Body.Instructions;
            // `Analyze` has just proven there is exactly one such call, so `[0]` is the anchor.
            int gc = IndexesOfGenericCall(il, "GetComponent",
                rule.GuardComponentTypeFullName!)[0];
            // `gc+11` is `stloc V` after `AddComponent`; it names the same slot as the
            // `GetComponent` store, and its local is what the guard loads.
            var addComponentStore = il[gc + 11];
            var local = method.Body.Variables[LocalIndex(addComponentStore, load: false)];
            var insertionBefore = il[analysis.InsertionIndex];

            // Reuses the `op_Inequality` reference already present in the tail's comparison
            // instead of building a new one. For an unguarded body the window `gc+13..gc+26`
            // covers the tail through `ldloc S` and contains that call.
            var opInequality = il.Skip(gc + 13).Take(14).Select(i => i.Operand)
                .OfType<MethodReference>()
                .First(m => m.Name == "op_Inequality"
                    && m.DeclaringType.FullName == "UnityEngine.Object");
            int countBefore = il.Count;

            // Every insert goes before the same `nop`, so the five instructions land in call
            // order, ahead of it. The stack trace is: `ldloc.s` 1, `ldnull` 2, call 1, `brtrue.s`
            // 0, `ret` at 0. This is valid for a void method.
            var processor = method.Body.GetILProcessor();
            processor.InsertBefore(insertionBefore,
                Instruction.Create(OpCodes.Ldloc_S, local));
            processor.InsertBefore(insertionBefore, Instruction.Create(OpCodes.Ldnull));
            processor.InsertBefore(insertionBefore,
                Instruction.Create(OpCodes.Call, opInequality));
            // The target is the `nop` immediately after the one-byte `ret`, so the short branch
            // offset is 1 and fits `sbyte`.
            processor.InsertBefore(insertionBefore,
                Instruction.Create(OpCodes.Brtrue_S, insertionBefore));
            processor.InsertBefore(insertionBefore, Instruction.Create(OpCodes.Ret));
            // Confirms the processor added exactly `GuardLength` instructions and nothing else
            // changed the count.
            if (il.Count != countBefore + GuardLength)
            {
                throw new RuleEngine.UnsupportedTransformException(
                    $"{rule.RuleId}: instruction count after insertion is {il.Count}, " +
                    $"expected {countBefore + GuardLength}.");
            }

            // Sizes and offsets are recomputed from the new layout, so short-branch ranges are
            // checked as they now stand.
            var problems = ValidateBody(method);
            if (problems.Count > 0)
            {
                throw new RuleEngine.UnsupportedTransformException(
                    $"{rule.RuleId}: post-transform validation failed: " + string.Join("; ", problems));
            }

            // Re-analysis proves the guard is now present.
            var reanalysis = Analyze(module, rule);
            // The changed body must match the guarded shape instruction by instruction; any other
            // outcome means the insertion did not produce what `MatchShape` expects.
            if (reanalysis.Outcome != Outcome.AlreadyGuarded)
            {
                throw new RuleEngine.UnsupportedTransformException(
                    $"{rule.RuleId}: post-transform re-analysis is {reanalysis.Outcome} " +
                    $"({reanalysis.Detail}), expected {Outcome.AlreadyGuarded}.");
            }
            return 1;
        }

        /// <summary>
        /// Validates a method body's current instruction layout: every branch
        /// operand is within the body and shortform-encodable, and stack
        /// simulation over the whole control-flow graph proves no underflow,
        /// no <c>ret</c> with leftover evaluation stack, and a consistent stack
        /// depth at every join. Returns the problems (empty = valid).
        /// </summary>
        public static List<string> ValidateBody(MethodDefinition method)
        {
            var problems = new List<string>();
            var body = method.Body;
            var il = body.Instructions;
            // Stack simulation here assumes a single entry at index 0 with an empty stack, which
            // handler blocks would violate.
            if (body.HasExceptionHandlers)
            {
                problems.Add("has exception handlers (not supported by this validator)");
                return problems;
            }

            // 1. resolve indices and ranges
            var offsets = new Dictionary<Instruction, int>();
            // Offsets follow the same encoding as `SizeOf`. For example, a `nop` (1 byte) followed
            // by `ldloc.s` (2 bytes) puts the next instruction at offset 3.
            int offset = 0;
            foreach (var i in il)
            {
                offsets[i] = offset;
                offset += SizeOf(i);
            }
            var indexOf = new Dictionary<Instruction, int>();
            for (int i = 0; i < il.Count; i++)
            {
                indexOf[il[i]] = i;
            }
            // A branch operand must be an instruction still in this body; a dangling target is
            // reported and not range-checked.
            foreach (var i in il)
            {
                if (i.Operand is Instruction target)
                {
                    if (!indexOf.TryGetValue(target, out _))
                    {
                        problems.Add($"branch at {offsets[i]:X4} targets an instruction outside the body");
                        continue;
                    }
                    if (i.OpCode.OperandType == OperandType.ShortInlineBrTarget)
                    {
                        // Short branch offsets are relative to the end of the branch. A 2-byte
                        // `brtrue.s` at 0x10 targeting 0x13 gives 0x13 − 0x12 = 1, which must lie
                        // in −128..127.
                        int delta = offsets[target] - (offsets[i] + SizeOf(i));
                        if (delta < sbyte.MinValue || delta > sbyte.MaxValue)
                        {
                            problems.Add($"short branch at {offsets[i]:X4} out of sbyte range ({delta})");
                        }
                    }
                }
                else if (i.Operand is Instruction[] targets)
                {
                    foreach (var switchTarget in targets)
                    {
                        if (!indexOf.TryGetValue(switchTarget, out _))
                        {
                            problems.Add($"switch at {offsets[i]:X4} targets an instruction outside the body");
                        }
                    }
                }
            }

            // Decides how many values `ret` pops and what depth it must see.
            bool voidReturn = method.ReturnType.FullName == "System.Void";

            // 2. forward data-flow over the CFG: stack depth at each instruction
            var depthAt = new int[il.Count];
            // -1 marks an instruction not yet reached. Unreached instructions are never simulated,
            // so they add no problems.
            for (int k = 0; k < depthAt.Length; k++)
            {
                depthAt[k] = -1;
            }
            var work = new Stack<int>();
            // Records the depth on first arrival and queues the instruction. A later arrival with
            // a different depth is reported instead of re-simulated, which keeps the worklist
            // finite on loops.
            void Flow(int to, int depth, Instruction from)
            {
                if (to >= il.Count)
                {
                    problems.Add($"control falls off the end after {offsets[from]:X4}");
                    return;
                }
                if (depthAt[to] == -1)
                {
                    depthAt[to] = depth;
                    work.Push(to);
                }
                else if (depthAt[to] != depth)
                {
                    problems.Add($"inconsistent stack depth at {offsets[il[to]]:X4}: " +
                        $"{depthAt[to]} vs {depth}");
                }
            }
            // Execution enters at the first instruction with an empty evaluation stack.
            depthAt[0] = 0;
            work.Push(0);

            while (work.Count > 0)
            {
                int i = work.Pop();
                var instruction = il[i];
                int before = depthAt[i];
                int pop, push;
                try
                {
                    // `ret` is handled here because its pop count depends on the method's return
                    // type. Pop and push counts for every other opcode come from `RuleEngine`, and
                    // its exceptions become problems.
                    pop = instruction.OpCode == OpCodes.Ret
                        ? (voidReturn ? 0 : 1)
                        : RuleEngine.GetPopCount(instruction);
                    push = RuleEngine.GetPushCount(instruction);
                }
                catch (Exception ex)
                {
                    problems.Add($"unrecognised stack behaviour at {offsets[instruction]:X4}: {ex.Message}");
                    continue;
                }
                // After an underflow this path stops, so one bad instruction does not cascade into
                // later depth errors.
                if (before - pop < 0)
                {
                    problems.Add($"stack underflow at {offsets[instruction]:X4} ({instruction.OpCode})");
                    continue;
                }
                int after = before - pop + push;
                var flow = instruction.OpCode.FlowControl;
                // `throw` ends its path; nothing flows to the next instruction.
                if (flow == FlowControl.Throw)
                {
                    continue;
                }
                // A void `ret` must see depth 0 and a value-returning one depth 1. The guard's
                // `ret` in a void method passes only because the `brtrue.s` has already consumed
                // the comparison.
                if (flow == FlowControl.Return)
                {
                    if (voidReturn && before != 0)
                    {
                        problems.Add($"ret at {offsets[instruction]:X4} with stack depth {before} " +
                            "in a void method");
                    }
                    if (!voidReturn && before != 1)
                    {
                        problems.Add($"ret at {offsets[instruction]:X4} with stack depth {before} " +
                            "in a value-returning method");
                    }
                    continue;
                }
                // An unconditional branch flows only to its target, never to the next instruction.
                if (flow == FlowControl.Branch)
                {
                    if (instruction.Operand is Instruction target
                        && indexOf.TryGetValue(target, out int t))
                    {
                        Flow(t, after, instruction);
                    }
                    continue;
                }
                // Conditional branches, and `switch`, which has this flow kind, feed every target
                // and also fall through with the same post-pop depth.
                if (flow == FlowControl.Cond_Branch)
                {
                    if (instruction.Operand is Instruction target
                        && indexOf.TryGetValue(target, out int t))
                    {
                        Flow(t, after, instruction);
                    }
                    else if (instruction.Operand is Instruction[] switchTargets)
                    {
                        foreach (var st in switchTargets)
                        {
                            if (indexOf.TryGetValue(st, out int stIndex))
                            {
                                Flow(stIndex, after, instruction);
                            }
                        }
                    }
                    Flow(i + 1, after, instruction);
                    continue;
                }
                // Every other instruction falls through; running past the last one is reported in
                // `Flow`.
                Flow(i + 1, after, instruction);
            }
            // The same message can be raised by several paths, so duplicates are removed.
            return problems.Distinct().ToList();
        }

        /// <summary>
        /// Byte size of an encoded instruction: the opcode's own size plus its operand width,
        /// matching the CIL encoding.
        /// </summary>
        private static int SizeOf(Instruction i)
        {
            int size = i.OpCode.Size;
            switch (i.OpCode.OperandType)
            {
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                case OperandType.ShortInlineArg:
                    return size + 1;
                case OperandType.InlineVar:
                case OperandType.InlineArg:
                    return size + 2;
                case OperandType.InlineSwitch:
                    // A switch encodes a 4-byte target count followed by one 4-byte offset per
                    // target; with three targets that is 1 + 4 + 12 = 17 bytes.
                    return size + 4 + 4 * ((Instruction[])i.Operand!).Length;
                case OperandType.InlineI8:
                case OperandType.InlineR:
                    return size + 8;
                case OperandType.InlineNone:
                    return size;
                // Covers the 4-byte operands: long branch offsets, 32-bit integers and floats, and
                // metadata tokens for methods, fields, types, strings and signatures.
                default:
                    return size + 4;
            }
        }
    }
}
