/*
 * Checks RuleEngine's scan and each kind of rewrite against the legacy mod and the current game
 * module held by Game. Most tests read a fresh copy of the mod and run ApplyAllApplicableRules
 * with Rules.All. They then inspect the IL at one call site or one attribute. The refusal tests
 * first edit the IL so that a rule cannot apply, then expect UnsupportedTransformException.
 * StructuralNullGuard is driven on its own through Analyze, Apply and ValidateBody, and the last
 * test checks which folders BuildResolver searches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LegacyCompat;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace ValheimLegacyCompat.Tests
{
    public class RuleEngineTests
    {
        /// <summary>
        /// This is Cecil's full name for the nested patch class: the outer type and the nested name
        /// joined by a slash.
        /// </summary>
        private const string FreydisPatch = "ValheimCuisine.ValheimCuisinePlugin/FreydisPatch";

        /// <summary>
        /// Single throws if the type or method name is absent or repeated, so an overloaded method
        /// name cannot be looked up this way.
        /// </summary>
        private static MethodDefinition Method(ModuleDefinition mod, string name, string typeFullName = "ValheimCuisine.ValheimCuisinePlugin")
            => mod.GetTypes().Single(t => t.FullName == typeFullName).Methods.Single(m => m.Name == name);

        /// <summary>The instructions just before the first call to <paramref name="member"/>, and that call.</summary>
        private static Instruction[] CallSite(MethodDefinition method, string member, int argumentCount)
        {
            var il = method.Body.Instructions;
            // Finds the first instruction whose operand is a MethodReference with that name. With
            // argumentCount 2 and the call at index 5, the result holds indices 3, 4 and 5.
            int call = il.IndexOf(il.First(i => i.Operand is MethodReference m && m.Name == member));
            // Counts instructions, not stack values, so it fits only call sites where each
            // argument is pushed by a single instruction.
            return il.Skip(call - argumentCount).Take(argumentCount + 1).ToArray();
        }

        /// <summary>
        /// ApplyAllApplicableRules rewrites the module in place and returns the ids of the rules it
        /// applied. The caller owns the returned module and disposes it.
        /// </summary>
        private static ModuleDefinition Repaired(out List<string> applied)
        {
            var mod = Game.ReadLegacyMod();
            applied = RuleEngine.ApplyAllApplicableRules(mod, Game.Module, Rules.All);
            return mod;
        }

        /// <summary>
        /// Single throws if the id is absent from Rules.All or appears there twice.
        /// </summary>
        private static MigrationRule Rule(string id) => Rules.All.Single(r => r.RuleId == id);

        [Fact]
        public void ScanClassifiesEachReferenceAndFinding()
        {
            using var mod = Game.ReadLegacyMod();
            // Reference findings and Harmony patch findings come back as two separate collections.
            var (findings, harmonyFindings) = RuleEngine.ScanModule(mod, Game.Module);

            ReferenceFinding Finding(string text) => findings.Single(f => f.MemberDescription.Contains(text));
            // A reference that resolves as written against the current game is Current and carries
            // no rule.
            Assert.Equal(new ReferenceFinding("UnityEngine.GameObject ZNetScene::GetPrefab(System.String)", ReferenceStatus.Current), Finding("ZNetScene::GetPrefab"));
            Assert.Equal(new ReferenceFinding("System.Void Inventory::Changed()", ReferenceStatus.FixableKnownRule, Rule("VAL1-InventoryChanged-001")), Finding("Inventory::Changed"));
            // A member that the current game lacks and no rule covers is reported as unknown.
            Assert.Equal(new ReferenceFinding("System.Int32 Inventory::CountItems(System.String)", ReferenceStatus.UnknownUnresolved), Finding("Inventory::CountItems"));
            var hazard = Finding("ZRoutedRpc::Everybody");
            // A read of a literal field is described with its opcode plus a hazard note.
            Assert.StartsWith("ldsfld System.Int64 ZRoutedRpc::Everybody  [LITERAL FIELD HAZARD:", hazard.MemberDescription);
            Assert.Equal(Rule("VAL1-ZRoutedRpcEverybody-LiteralFieldInline-001"), hazard.MatchedRule);
            var anchor = Finding("TRANSPILER ANCHOR RISK");
            Assert.Contains("(patching CookingStation.UpdateCooking) expects to find CookingStation.IsFireLit", anchor.MemberDescription);
            // The transpiler anchor risk is reported, but it is not marked fixable.
            Assert.Equal(ReferenceStatus.UnknownUnresolved, anchor.Status);
            var guard = Finding("[STRUCTURAL GUARD VAL1-CuisineFreydisPostfix-NullGuard-001]");
            // The text after the em dash gives the guard analysis's detail.
            Assert.Equal((ReferenceStatus.FixableKnownRule, "exact anchor matches; guard absent"), (guard.Status, guard.MemberDescription.Split('—')[1].Trim()));

            // Sorted by patch class name. CategoryPatch targets an ambiguous method but matches no
            // rule, so its rule id is null.
            Assert.Equal(new[]
                {
                    ("SearsCatalog.PieceTablePatch", "PieceTable", "SetCategory", (string)"VAL1-PieceTableSetCategory-HarmonyDisambig-002"),
                    ("ValheimCuisine.ValheimCuisinePlugin/CategoryPatch", "PieceTable", "SetCategory", null),
                    ("ValheimCuisine.ValheimCuisinePlugin/StaffEitrReduction_Patch", "Attack", "GetAttackEitr", "VAL1-AttackGetAttackEitr-HarmonyDisambig-001"),
                },
                harmonyFindings.Select(h => (h.PatchClassFullName, h.TargetTypeName, h.TargetMethodName, h.MatchedRule?.RuleId)).OrderBy(h => h.PatchClassFullName, StringComparer.Ordinal));
            // Each patched target method has two overloads in the current game.
            Assert.All(harmonyFindings, h => Assert.Equal(2, h.OverloadCount));

            // The mod is not fully current because some references differ, and it is fixable
            // because some of them match rules.
            Assert.False(RuleEngine.IsFullyCurrent(findings, harmonyFindings));
            Assert.True(RuleEngine.HasFixable(findings, harmonyFindings));
            // One id appears per fixable rule, and the assertion also pins this ordinal order;
            // CountItems and the anchor risk add no id.
            Assert.Equal(new[]
            {
                "VAL1-AttackGetAttackEitr-HarmonyDisambig-001", "VAL1-ConsoleCommandCtor-002", "VAL1-CookingStationGetSlot-001",
                "VAL1-CuisineFreydisPostfix-NullGuard-001", "VAL1-EffectListCreate-001", "VAL1-EnvManGetBiome-001",
                "VAL1-InventoryChanged-001", "VAL1-ItemDropOnCreateNew-001", "VAL1-PieceTableAvailablePieces-001", "VAL1-PieceTableSetCategory-HarmonyDisambig-002",
                "VAL1-ZRoutedRpcEverybody-LiteralFieldInline-001",
            }, RuleEngine.FixableRuleIds(findings, harmonyFindings));
        }

        [Fact]
        public void ScanOfAModThatMatchesTheGameIsFullyCurrent()
        {
            // PlainMod already calls Changed(bool, bool), so every finding is current.
            using var mod = Game.ReadModule(Game.PlainMod);
            var (findings, harmonyFindings) = RuleEngine.ScanModule(mod, Game.Module);
            Assert.True(RuleEngine.IsFullyCurrent(findings, harmonyFindings));
            Assert.False(RuleEngine.HasFixable(findings, harmonyFindings));
        }

        [Fact]
        public void TrailingConstantArgPushesConstantsAndDefaultStructs()
        {
            using var mod = Repaired(out var applied);
            Assert.Contains("VAL1-InventoryChanged-001", applied);
            Assert.Contains("VAL1-EffectListCreate-001", applied);
            var cook = Method(mod, "Cook");

            var changed = CallSite(cook, "Changed", 2);
            // Changed() gains two false arguments, and its reference becomes the two-bool
            // overload.
            Assert.Equal(new[] { OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_0 }, changed.Take(2).Select(i => i.OpCode));
            Assert.Equal("System.Void Inventory::Changed(System.Boolean,System.Boolean)", ((MethodReference)changed[2].Operand).FullName);

            var create = CallSite(cook, "Create", 3);
            // A default ZDOID is made by zeroing a fresh local with initobj and then loading it;
            // the retargeted Create has six parameters.
            Assert.Equal(new[] { OpCodes.Ldloca_S, OpCodes.Initobj, OpCodes.Ldloc }, create.Take(3).Select(i => i.OpCode));
            Assert.Equal("ZDOID", ((VariableDefinition)create[0].Operand).VariableType.FullName);
            Assert.Equal(6, ((MethodReference)create[3].Operand).Parameters.Count);

            // Of the two overloads with two parameters, the one that keeps the old GameObject first.
            var dropLog = Method(mod, "DropLog");
            var onCreateNew = CallSite(dropLog, "OnCreateNew", 1);
            Assert.Equal(OpCodes.Ldc_I4_0, onCreateNew[0].OpCode);
            Assert.Equal("System.Void ItemDrop::OnCreateNew(UnityEngine.GameObject,System.Boolean)", ((MethodReference)onCreateNew[1].Operand).FullName);
            // The conditional argument's jump to the call now lands on the pushed constant.
            Assert.Same(onCreateNew[0], dropLog.Body.Instructions.Single(i => i.OpCode == OpCodes.Br || i.OpCode == OpCodes.Br_S).Operand);
            // The import reuses the mod's own reference to the game assembly.
            Assert.Single(mod.AssemblyReferences, r => r.Name == "assembly_valheim");
        }

        [Fact]
        public void TrailingOutScratchArgPassesTheAddressOfAFreshLocal()
        {
            using var mod = Repaired(out var applied);
            Assert.Contains("VAL1-CookingStationGetSlot-001", applied);
            var getSlot = CallSite(Method(mod, "UpdateCooking_Complete_Prefix", "ValheimCuisine.ValheimCuisinePlugin/CookingStationPatches"), "GetSlot", 1);
            // The added out bool is passed as the address of a new bool local; parameter 4 of the
            // retargeted GetSlot is bool&.
            Assert.Equal(OpCodes.Ldloca_S, getSlot[0].OpCode);
            Assert.Equal("System.Boolean", ((VariableDefinition)getSlot[0].Operand).VariableType.FullName);
            Assert.Equal("System.Boolean&", ((MethodReference)getSlot[1].Operand).Parameters[4].ParameterType.FullName);
        }

        [Fact]
        public void InsertedConstantArgGoesBeforeTheOptionsFetcher()
        {
            using var mod = Repaired(out var applied);
            Assert.Contains("VAL1-ConsoleCommandCtor-002", applied);
            var ctor = CallSite(Method(mod, "RegisterCommand"), ".ctor", 13);
            // Of the thirteen arguments, positions 7 to 10 are allowInDevBuild, the inserted
            // hideBehindDevCommands, the null options fetcher and alwaysRefreshTabOptions.
            Assert.Equal(13, ((MethodReference)ctor[13].Operand).Parameters.Count);
            Assert.Equal(new[] { OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_0, OpCodes.Ldnull, OpCodes.Ldc_I4_0 }, ctor.Skip(7).Take(4).Select(i => i.OpCode));
        }

        [Fact]
        public void InsertedConstantArgRefusesACallWhoseArgumentsCannotBeLocated()
        {
            using var mod = Game.ReadLegacyMod();
            var method = Method(mod, "RegisterCommand");
            var il = method.Body.Instructions;
            while (il[0].OpCode != OpCodes.Newobj) il.RemoveAt(0);

            var ex = Assert.Throws<RuleEngine.UnsupportedTransformException>(() => RuleEngine.ApplyAllApplicableRules(mod, Game.Module, Rules.All));
            Assert.Contains("ran off the start of the method body", ex.Message);

            // A conditional expression as the argument at the insertion point: the walk back from
            // the call cannot see that two paths push it.
            using var conditional = Game.ReadLegacyMod();
            var body = Method(conditional, "RegisterCommand").Body;
            var ilp = body.GetILProcessor();
            var fetcher = body.Instructions.Single(i => i.OpCode == OpCodes.Ldnull);
            // After these inserts there are two paths to the fetcher argument. One branches on
            // ldarg.1 to the original ldnull; the other pushes its own ldnull and jumps past it.
            // Both paths leave one value for that argument.
            ilp.InsertBefore(fetcher, ilp.Create(OpCodes.Ldarg_1));
            ilp.InsertBefore(fetcher, ilp.Create(OpCodes.Brtrue, fetcher));
            ilp.InsertBefore(fetcher, ilp.Create(OpCodes.Ldnull));
            ilp.InsertBefore(fetcher, ilp.Create(OpCodes.Br, fetcher.Next));
            ex = Assert.Throws<RuleEngine.UnsupportedTransformException>(() => RuleEngine.ApplyAllApplicableRules(conditional, Game.Module, Rules.All));
            Assert.Contains("control flow enters or leaves the argument range", ex.Message);
        }

        [Fact]
        public void FieldRenameRetargetsTheRead()
        {
            using var mod = Repaired(out var applied);
            Assert.Contains("VAL1-PieceTableAvailablePieces-001", applied);
            // The last field operand in CountCategories is the read that the rule rewrote.
            var field = Method(mod, "CountCategories").Body.Instructions.Select(i => i.Operand).OfType<FieldReference>().Last();
            Assert.Equal("System.Collections.Generic.List`1<System.Collections.Generic.List`1<Piece>> PieceTable::m_availablePiecesByCategory", field.FullName);
        }

        [Fact]
        public void ReturnFieldExtractionLoadsTheFieldOfTheNewReturnValue()
        {
            using var mod = Repaired(out var applied);
            Assert.Contains("VAL1-EnvManGetBiome-001", applied);
            var il = Method(mod, "CurrentBiome").Body.Instructions;
            int call = il.IndexOf(il.Single(i => i.Operand is MethodReference m && m.Name == "GetBiome"));
            // The call now returns BiomeSector, and the next instruction loads its Biome field, so
            // a Heightmap.Biome is left on the stack as before.
            Assert.Equal("BiomeSector", ((MethodReference)il[call].Operand).ReturnType.FullName);
            Assert.Equal((OpCodes.Ldfld, "Heightmap/Biome BiomeSector::Biome"), (il[call + 1].OpCode, ((FieldReference)il[call + 1].Operand).FullName));
        }

        /// <summary>
        /// Flattens the attribute's constructor arguments into strings. A Type[] argument arrives
        /// as an array of CustomAttributeArgument and is spread out, and each type becomes its
        /// Cecil full name, so the nested ItemData reads ItemDrop/ItemData.
        /// </summary>
        private static string[] PatchArguments(CustomAttribute attribute)
            => attribute.ConstructorArguments.SelectMany(a => a.Value is CustomAttributeArgument[] types ? types.Select(t => t.Value) : new[] { a.Value })
                .Select(v => v is TypeReference t ? t.FullName : v.ToString()).ToArray();

        [Fact]
        public void HarmonyDisambiguationNamesTheChosenOverload()
        {
            using var mod = Repaired(out var applied);
            Assert.Contains("VAL1-AttackGetAttackEitr-HarmonyDisambig-001", applied);
            Assert.Contains("VAL1-PieceTableSetCategory-HarmonyDisambig-002", applied);

            var staff = mod.GetTypes().Single(t => t.Name == "StaffEitrReduction_Patch").CustomAttributes.Single(a => a.AttributeType.Name == "HarmonyPatch");
            // The class attribute now names the target type, the method name and the current
            // overload's parameter types.
            Assert.Equal(new[] { "Attack", "GetAttackEitr", "Character", "ItemDrop/ItemData" }, PatchArguments(staff));

            var sears = mod.GetTypes().Single(t => t.FullName == "SearsCatalog.PieceTablePatch");
            // SearsCatalog keeps only typeof(PieceTable) on the class.
            Assert.Equal(new[] { "PieceTable" }, PatchArguments(sears.CustomAttributes.Single(a => a.AttributeType.Name == "HarmonyPatch")));
            var postfix = sears.Methods.Single(m => m.Name == "SetCategoryPostfix").CustomAttributes.Where(a => a.AttributeType.Name == "HarmonyPatch");
            // The method attribute held only the name before; it now also carries the type and
            // System.Int32, which picks SetCategory(int).
            Assert.Equal(new[] { "PieceTable", "SetCategory", "System.Int32" }, PatchArguments(postfix.Single()));
        }

        [Fact]
        public void LiteralFieldInlineLoadsTheGamesConstant()
        {
            using var mod = Repaired(out var applied);
            Assert.Contains("VAL1-ZRoutedRpcEverybody-LiteralFieldInline-001", applied);
            var load = Method(mod, "RpcTarget").Body.Instructions[0];
            // The ldsfld is replaced by ldc.i8 carrying the game's constant value, 0.
            Assert.Equal((OpCodes.Ldc_I8, (object)0L), (load.OpCode, load.Operand));
        }

        [Fact]
        public void LiteralFieldInlineRefusesAStoreToTheConstant()
        {
            using var mod = Game.ReadLegacyMod();
            var il = Method(mod, "RpcTarget").Body.GetILProcessor();
            var load = il.Body.Instructions[0];
            // Pushes 1 and stores it into Everybody ahead of the read, so the method both writes
            // and reads the field.
            il.InsertBefore(load, il.Create(OpCodes.Ldc_I8, 1L));
            il.InsertBefore(load, il.Create(OpCodes.Stsfld, (FieldReference)load.Operand));

            // A const field has no storage to write, so the engine throws rather than rewrite only
            // the read.
            var ex = Assert.Throws<RuleEngine.UnsupportedTransformException>(() => RuleEngine.ApplyAllApplicableRules(mod, Game.Module, Rules.All));
            Assert.Contains("uses stsfld against System.Int64 ZRoutedRpc::Everybody", ex.Message);
        }

        [Fact]
        public void StructuralNullGuardReturnsEarlyWhenTheComponentIsMissing()
        {
            var rule = Rule("VAL1-CuisineFreydisPostfix-NullGuard-001");
            using var mod = Game.ReadLegacyMod();
            // Before any repair, the analysis matches the anchor but finds no guard.
            Assert.Equal(StructuralNullGuard.Outcome.Unguarded, StructuralNullGuard.Analyze(mod, rule).Outcome);

            // ApplyAllApplicableRules also runs this structural rule and lists its id.
            Assert.Contains(rule.RuleId, RuleEngine.ApplyAllApplicableRules(mod, Game.Module, Rules.All));
            var after = StructuralNullGuard.Analyze(mod, rule);
            Assert.Equal(StructuralNullGuard.Outcome.AlreadyGuarded, after.Outcome);
            var il = Method(mod, "Postfix", FreydisPatch).Body.Instructions;
            // The five instructions just before InsertionIndex form the guard: load the collector
            // local, compare it with null through a call, then branch over ret.
            var guard = il.Skip(after.InsertionIndex - 5).Take(5).ToArray();
            Assert.Equal(new[] { OpCodes.Ldloc_S, OpCodes.Ldnull, OpCodes.Call, OpCodes.Brtrue_S, OpCodes.Ret }, guard.Select(i => i.OpCode));
            Assert.Equal("FreydisCollector", ((VariableDefinition)guard[0].Operand).VariableType.Name);
            // The branch targets the instruction at InsertionIndex, so when the call yields true,
            // execution continues past ret; otherwise the postfix returns.
            Assert.Same(il[after.InsertionIndex], guard[3].Operand);
            // A second Apply inserts nothing, because the analysis already sees the guard.
            Assert.Equal(0, StructuralNullGuard.Apply(mod, rule));
        }

        [Fact]
        public void StructuralNullGuardRefusesOtherVersionsSkipsOtherAssembliesAndReportsABrokenBody()
        {
            var rule = Rule("VAL1-CuisineFreydisPostfix-NullGuard-001");
            using var mod = Game.ReadLegacyMod();
            // Versions other than the reviewed ones are refused, with a message naming both
            // versions.
            mod.Assembly.Name.Version = new Version(2, 2, 7, 0);
            Assert.Equal(new StructuralNullGuard.Analysis(StructuralNullGuard.Outcome.Refused, "assembly version 2.2.7.0 != reviewed 2.2.8.0 / 2.2.9.0"),
                StructuralNullGuard.Analyze(mod, rule));
            Assert.Equal(0, StructuralNullGuard.Apply(mod, rule));
            mod.Assembly.Name.Name = "OtherMod";
            // The outcome is NotApplicable even though the version would be refused, so the
            // assembly name is checked before the version.
            Assert.Equal(StructuralNullGuard.Outcome.NotApplicable, StructuralNullGuard.Analyze(mod, rule).Outcome);

            var postfix = Method(mod, "Postfix", FreydisPatch);
            // ValidateBody returns an empty list for an intact body.
            Assert.Empty(StructuralNullGuard.ValidateBody(postfix));
            // Dropping the first ldnull leaves the collector comparison with one operand, and
            // ValidateBody then reports a problem.
            postfix.Body.Instructions.Remove(postfix.Body.Instructions.First(i => i.OpCode == OpCodes.Ldnull));
            Assert.NotEmpty(StructuralNullGuard.ValidateBody(postfix));
        }

        [Fact]
        public void ResolverSearchesEachPluginFolderAndItsDirectSubfolders()
        {
            string plugins = Path.Combine(Path.GetTempPath(), "lc-plugins-" + Guid.NewGuid().ToString("N"));
            // Builds plugins/Package/lib holding PlainMod and plugins/Package/lib/deep holding
            // ValheimCuisine.
            Directory.CreateDirectory(Path.Combine(plugins, "Package", "lib", "deep"));
            File.Copy(Game.PlainMod, Path.Combine(plugins, "Package", "lib", "PlainMod.dll"));
            File.Copy(Game.LegacyMod, Path.Combine(plugins, "Package", "lib", "deep", "ValheimCuisine.dll"));

            using var resolver = RuleEngine.BuildResolver(Game.Managed, Game.Core, plugins);
            // assembly_valheim resolves from Managed, 0Harmony from Core, and PlainMod from
            // Package/lib, a direct subfolder of the Package folder.
            foreach (var name in new[] { "assembly_valheim", "0Harmony", "PlainMod" })
                Assert.Equal(name, resolver.Resolve(AssemblyNameReference.Parse(name)).Name.Name);
            // Package/lib/deep is one level further down and is not searched, so resolution
            // throws.
            Assert.Throws<AssemblyResolutionException>(() => resolver.Resolve(AssemblyNameReference.Parse("ValheimCuisine")));
        }
    }
}
