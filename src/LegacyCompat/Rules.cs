/*
 * Holds one fixed table of rewrite rules, one object initializer per broken game API, built when
 * the static class is first used. Each entry pairs a Strategy value with the properties that
 * strategy uses. Call rewrites name the declaring type, the member name and the full old parameter
 * type list. Field entries name old and new field names and an expected field type. Attribute
 * entries name a chosen overload and the one patch class they apply to. Type names follow
 * Mono.Cecil's form: '/' joins a nested type to its outer type, '&' marks a by-ref parameter, and
 * List`1<...> writes a generic instance.
 */
using System;
using System.Collections.Generic;

namespace LegacyCompat
{
    /// <summary>
    /// Static class with no instance state; All is its only member, so every consumer reads the
    /// same shared list.
    /// </summary>
    public static class Rules
    {
        /// <summary>
        /// readonly fixes only the field's reference: callers can still add to, remove from or
        /// reorder the List, and every reader of Rules.All sees such changes. Nothing here checks
        /// that RuleId values are unique or that an entry's properties fit its Strategy, so check
        /// new entries by hand. In the shown entries, FieldRename sets OldFieldName, NewFieldName
        /// and ExpectedFieldTypeFullName and leaves MemberName unset. LiteralFieldInline sets no
        /// NewFieldName. The three entries with IsGeneric false all set RequiresPatchClassFullName.
        /// </summary>
        public static readonly List<MigrationRule> All = new List<MigrationRule>
        {
            new MigrationRule // VAL1-CharacterMessage-001
            {
                // In every argument-adding entry in this list, NewParamCount equals the old
                // parameter count plus the count of NewTrailingArgs. Here, 4 old types plus one
                // pushed false gives 5. Inventory.Changed goes from 0 to 2 with two pushed values.
                // The ConsoleCommand constructor goes from 12 to 13, and its InsertionIndex of 8
                // puts the new bool at position 8, shifting the old ConsoleOptionsFetcher from
                // index 8 to 9. When editing an entry, keep the matching ID in the trailing
                // comment after new MigrationRule, since that comment is plain text and never
                // updates itself.
                RuleId = "VAL1-CharacterMessage-001",
                Strategy = StrategyKind.TrailingConstantArg,
                DeclaringTypeName = "Character",
                MemberName = "Message",
                OldParamTypeFullNames = new List<string> { "MessageHud/MessageType", "System.String", "System.Int32", "UnityEngine.Sprite" },
                NewParamCount = 5,
                NewTrailingArgs = new List<NewArgSpec> { new NewArgSpec(ArgKind.ConstantOpCode, "System.Boolean", ConstantOpCodeName:"Ldc_I4_0") },
                OldApiSignature = "void Character.Message(MessageHud.MessageType, string, int, Sprite)",
                NewApiSignature = "void Character.Message(MessageHud.MessageType, string, int, Sprite, bool log)",
                TransformationDescription = "Push `false` (Ldc_I4_0) before the call, retarget to the 5-parameter overload.",
                EvidenceReason = "Surveyed 233 in-game call sites of the 5-arg overload: 230 pass false for `log`, 3 pass true. false is the overwhelming default and is what pre-1.0 callers effectively got (the parameter didn't exist).",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First found in ModAuthorA-ValheimCuisine 2.2.8 (19 call sites, 12 methods); reused unmodified against ModAuthorB-Wisdom's SkillPatch.RaiseSkill_Postfix.",
            },
            new MigrationRule // VAL1-EffectListCreate-001
            {
                RuleId = "VAL1-EffectListCreate-001",
                Strategy = StrategyKind.TrailingConstantArg,
                DeclaringTypeName = "EffectList",
                MemberName = "Create",
                OldParamTypeFullNames = new List<string> { "UnityEngine.Vector3", "UnityEngine.Quaternion", "UnityEngine.Transform", "System.Single", "System.Int32" },
                NewParamCount = 6,
                NewTrailingArgs = new List<NewArgSpec> { new NewArgSpec(ArgKind.DefaultStruct, "ZDOID", null) },
                OldApiSignature = "GameObject[] EffectList.Create(Vector3, Quaternion, Transform, float, int)",
                NewApiSignature = "GameObject[] EffectList.Create(Vector3, Quaternion, Transform, float, int, ZDOID gamepadEffectsExclusiveToPlayer)",
                TransformationDescription = "Push default(ZDOID) (scratch local + initobj + ldloc) before the call, retarget to the 6-parameter overload.",
                EvidenceReason = "Surveyed 290 in-game call sites. The dominant idiom (61+ sites, plus many smaller identical clusters) is default(ZDOID) for effects not tied to one specific player; Character.GetZDOID() is used only when an effect should be exclusive to the acting character's gamepad UI. Cuisine's/MonsterLabZ's cooking/milking/monster effects are the former case.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First found in ModAuthorA-ValheimCuisine 2.2.8 (6 call sites, 4 methods); reused unmodified against MonsterLabZFix-MonsterLabZ.dll and ModAuthorC-Pets/RavenHeimPets.dll.",
            },
            new MigrationRule // VAL1-SEManAddStatusEffect-001
            {
                RuleId = "VAL1-SEManAddStatusEffect-001",
                Strategy = StrategyKind.TrailingConstantArg,
                DeclaringTypeName = "SEMan",
                MemberName = "AddStatusEffect",
                OldParamTypeFullNames = new List<string> { "StatusEffect", "System.Boolean", "System.Int32", "System.Single" },
                NewParamCount = 5,
                NewTrailingArgs = new List<NewArgSpec> { new NewArgSpec(ArgKind.ConstantOpCode, "System.Int16", ConstantOpCodeName:"Ldc_I4_M1") },
                OldApiSignature = "StatusEffect SEMan.AddStatusEffect(StatusEffect, bool, int, float)",
                NewApiSignature = "StatusEffect SEMan.AddStatusEffect(StatusEffect, bool, int, float, short variant)",
                TransformationDescription = "Push -1 (Ldc_I4_M1, then implicitly narrowed to int16 by the call signature) before the call, retarget to the 5-parameter overload.",
                EvidenceReason = "Surveyed 26 in-game call sites: 20 pass -1 for `variant` (the \"no specific variant\" convention), not 0 — 0 could be a legitimate concrete variant index, so it is not a safe default. -1 preserves pre-variant-system behavior.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First and so far only found in ModAuthorA-ValheimCuisine 2.2.8 (5 call sites, 3 methods).",
            },
            new MigrationRule // VAL1-CookingStationSetSlot-001
            {
                RuleId = "VAL1-CookingStationSetSlot-001",
                Strategy = StrategyKind.TrailingConstantArg,
                DeclaringTypeName = "CookingStation",
                MemberName = "SetSlot",
                OldParamTypeFullNames = new List<string> { "System.Int32", "System.String", "System.Single", "CookingStation/Status" },
                NewParamCount = 5,
                NewTrailingArgs = new List<NewArgSpec> { new NewArgSpec(ArgKind.ConstantOpCode, "System.Boolean", ConstantOpCodeName:"Ldc_I4_0") },
                OldApiSignature = "void CookingStation.SetSlot(int, string, float, CookingStation.Status)",
                NewApiSignature = "void CookingStation.SetSlot(int, string, float, CookingStation.Status, bool cheated)",
                TransformationDescription = "Push `false` (Ldc_I4_0) before the call, retarget to the 5-parameter overload.",
                EvidenceReason = "Every constant-value in-game call site passes false. Cuisine sets cooking slots through normal cooking logic, never an admin cheat, so false preserves intended behavior.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First and so far only found in ModAuthorA-ValheimCuisine 2.2.8 (6 call sites, 1 method: CookingStationPatches.UpdateCooking_Complete_Prefix).",
            },
            new MigrationRule // VAL1-ConsoleCommandCtor-002
            {
                RuleId = "VAL1-ConsoleCommandCtor-002",
                Strategy = StrategyKind.InsertedConstantArg,
                DeclaringTypeName = "ConsoleCommand",
                MemberName = ".ctor",
                OldParamTypeFullNames = new List<string> { "System.String", "System.String", "Terminal/ConsoleEvent", "System.Boolean", "System.Boolean", "System.Boolean", "System.Boolean", "System.Boolean", "Terminal/ConsoleOptionsFetcher", "System.Boolean", "System.Boolean", "System.Boolean" },
                InsertionIndex = 8,
                NewParamCount = 13,
                NewTrailingArgs = new List<NewArgSpec> { new NewArgSpec(ArgKind.ConstantOpCode, "System.Boolean", ConstantOpCodeName:"Ldc_I4_0") },
                OldApiSignature = "Terminal.ConsoleCommand..ctor(string, string, ConsoleEvent, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret, bool allowInDevBuild, ConsoleOptionsFetcher, bool alwaysRefreshTabOptions, bool remoteCommand, bool onlyAdmin)  [12 params]",
                NewApiSignature = "Terminal.ConsoleCommand..ctor(..., bool allowInDevBuild, bool hideBehindDevCommands, ConsoleOptionsFetcher, ...)  [13 params — new bool INSERTED before ConsoleOptionsFetcher, not appended at the end]",
                TransformationDescription = "Locate the verified instruction boundary between the old allowInDevBuild argument (old index 7) and the old ConsoleOptionsFetcher argument (old index 8) via TryFindArgumentBoundaries, insert `false` (Ldc_I4_0) there, retarget to the 13-parameter overload matching the old ConsoleEvent (not ConsoleEventFailable) delegate type.",
                EvidenceReason = "Corrects VAL1-ConsoleCommandCtor-001, which incorrectly treated this as a trailing append. Direct evidence from both known affected mods' own registrations (RavenHeimPets' LocationManager.Location.AddConsoleCommands, Wizardry's UpgradeWorld.Register.AddCommand): both pass false for every single boolean flag (isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, alwaysRefreshTabOptions, remoteCommand, onlyAdmin) — these are ordinary, non-cheat, non-secret utility commands with no reason to be hidden behind the devcommands toggle. Corroborated by the one vanilla Terminal.InitTerminal call site whose argument-expression was simple enough to survey safely (135 of 136 were correctly refused by the branch-containment check due to genuine ternary/null-coalescing complexity elsewhere in those registrations) — that one clean sample also passes false.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First strategy requiring InsertedConstantArg rather than TrailingConstantArg. Verified independently against both known occurrences (ModAuthorC-Pets/RavenHeimPets.dll and ModAuthorD-Wizardry/Wizardry.dll) — see apply report. Supersedes the withdrawn VAL1-ConsoleCommandCtor-001.",
            },
            new MigrationRule // VAL1-CookingStationGetSlot-001
            {
                RuleId = "VAL1-CookingStationGetSlot-001",
                Strategy = StrategyKind.TrailingOutScratchArg,
                DeclaringTypeName = "CookingStation",
                MemberName = "GetSlot",
                OldParamTypeFullNames = new List<string> { "System.Int32", "System.String&", "System.Single&", "CookingStation/Status&" },
                NewParamCount = 5,
                NewTrailingArgs = new List<NewArgSpec> { new NewArgSpec(ArgKind.ScratchOut, "System.Boolean", null) },
                OldApiSignature = "void CookingStation.GetSlot(int, out string, out float, out CookingStation.Status)",
                NewApiSignature = "void CookingStation.GetSlot(int, out string, out float, out CookingStation.Status, out bool cheated)",
                TransformationDescription = "Allocate a scratch bool local, push its address (ldloca) as the 5th argument, retarget to the 5-parameter overload. The value is never read — purely an added output the caller doesn't need.",
                EvidenceReason = "Purely an added output parameter — nothing to preserve, since old callers never had this information available at all.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First and so far only found in ModAuthorA-ValheimCuisine 2.2.8 (1 call site: CookingStationPatches.UpdateCooking_Complete_Prefix).",
            },
            new MigrationRule // VAL1-PieceTableAvailablePieces-001
            {
                RuleId = "VAL1-PieceTableAvailablePieces-001",
                Strategy = StrategyKind.FieldRename,
                DeclaringTypeName = "PieceTable",
                OldFieldName = "m_availablePieces",
                NewFieldName = "m_availablePiecesByCategory",
                ExpectedFieldTypeFullName = "System.Collections.Generic.List`1<System.Collections.Generic.List`1<Piece>>",
                OldApiSignature = "PieceTable.m_availablePieces : List<List<Piece>>",
                NewApiSignature = "PieceTable.m_availablePiecesByCategory : List<List<Piece>>  (same type; the name m_availablePieces was reused for an unrelated new HashSet<Piece> field)",
                TransformationDescription = "Retarget the FieldReference from m_availablePieces to m_availablePiecesByCategory. Field type is identical — a pure rename, no value transformation needed.",
                EvidenceReason = "Direct inspection: the field the mod's compiled type expects (List<List<Piece>>, grouped by category) has an exact-type match under the new name m_availablePiecesByCategory. The name m_availablePieces still exists on PieceTable but now denotes an unrelated flat HashSet<Piece>, so resolution correctly fails rather than silently binding to the wrong field.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "Same rename that the community ModAuthorF/Monstrum_Valheim_1_0_Compatibility_Fix patch independently discovered and fixed for ModAuthorD-Monstrum (\"five renamed piece-table field reads\") — this is a broad Valheim 1.0 pattern, not specific to any one mod. First applied here to ModAuthorA-ValheimCuisine 2.2.8 (5 read sites, 2 methods); reused unmodified against ModAuthorC-Pets/RavenHeimPets.dll.",
            },
            new MigrationRule // VAL1-InventoryAddItem-001
            {
                RuleId = "VAL1-InventoryAddItem-001",
                Strategy = StrategyKind.TrailingConstantArg,
                DeclaringTypeName = "Inventory",
                MemberName = "AddItem",
                OldParamTypeFullNames = new List<string> { "ItemDrop/ItemData", "System.Int32", "System.Int32", "System.Int32" },
                NewParamCount = 5,
                NewTrailingArgs = new List<NewArgSpec> { new NewArgSpec(ArgKind.ConstantOpCode, "System.Boolean", ConstantOpCodeName:"Ldc_I4_0") },
                OldApiSignature = "bool Inventory.AddItem(ItemDrop.ItemData, int amount, int x, int y)",
                NewApiSignature = "bool Inventory.AddItem(ItemDrop.ItemData, int amount, int x, int y, bool skipValidPositionCheck)",
                TransformationDescription = "Push `false` (Ldc_I4_0) before the call, retarget to the 5-parameter overload.",
                EvidenceReason = "Surveyed 4 in-game call sites: 3 pass false for skipValidPositionCheck (the 4th forwards its own caller's parameter, not a usable constant). false = \"do validate the position\", which is what every pre-1.0 caller implicitly got since the bypass didn't exist yet.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First found in ModAuthorE-Backpacks.dll (RestrictItemContainerItems.Prefix, RestrictMovingItems.Prefix). Inventory.AddItem has many overloads (up to 14 params) — matching on the full old parameter list, not just count, is what keeps this from misfiring against an unrelated overload.",
            },
            new MigrationRule // VAL1-InventoryIsTeleportable-001
            {
                RuleId = "VAL1-InventoryIsTeleportable-001",
                Strategy = StrategyKind.TrailingConstantArg,
                DeclaringTypeName = "Inventory",
                MemberName = "IsTeleportable",
                OldParamTypeFullNames = new List<string> { },
                NewParamCount = 1,
                NewTrailingArgs = new List<NewArgSpec> { new NewArgSpec(ArgKind.ConstantOpCode, "System.Boolean", ConstantOpCodeName:"Ldc_I4_0") },
                OldApiSignature = "bool Inventory.IsTeleportable()",
                NewApiSignature = "bool Inventory.IsTeleportable(bool allowAllItems)",
                TransformationDescription = "Push `false` (Ldc_I4_0) before the call, retarget to the 1-parameter overload.",
                EvidenceReason = "Only one in-game call site, and it forwards a caller's own parameter rather than a constant — not directly conclusive. Defaulted to false (\"keep normal portal restrictions\", e.g. ore can't teleport) by domain reasoning: this flag's purpose is clearly to let specific callers OPT IN to bypassing the restriction, and false preserves the restrictive behavior every pre-1.0 caller had, since the parameter didn't exist to opt out of it. Lower-confidence than the multi-site-survey rules above — re-check if a teleport-related bug appears in a mod that hits this rule.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First found in ModAuthorE-Backpacks.dll (ItemContainer.<.ctor>b__3_0, a lambda predicate).",
            },
            new MigrationRule // VAL1-VisEquipmentAttachArmor-001
            {
                RuleId = "VAL1-VisEquipmentAttachArmor-001",
                Strategy = StrategyKind.TrailingConstantArg,
                DeclaringTypeName = "VisEquipment",
                MemberName = "AttachArmor",
                OldParamTypeFullNames = new List<string> { "System.Int32", "System.Int32" },
                NewParamCount = 3,
                NewTrailingArgs = new List<NewArgSpec> { new NewArgSpec(ArgKind.ConstantOpCode, "System.Int32", ConstantOpCodeName:"Ldc_I4_0") },
                OldApiSignature = "List<GameObject> VisEquipment.AttachArmor(int itemHash, int variant)",
                NewApiSignature = "List<GameObject> VisEquipment.AttachArmor(int itemHash, int variant, int quality)",
                TransformationDescription = "Push `0` (Ldc_I4_0) before the call, retarget to the 3-parameter overload.",
                EvidenceReason = "Surveyed 5 in-game call sites: 4 pass 0 for quality (the 5th forwards all three as its own caller's parameters). Note this is an int, not a bool — worth double-checking on sight: initial assumption before surveying was 1 (a plausible \"base quality tier\" guess), which the survey directly contradicted. Trust the survey, not the naming intuition.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First found in ModAuthorE-Backpacks.dll (Visual.forceSetBackpackEquipped) — a cosmetic-only visual attachment, consistent with quality not mattering here.",
            },
            new MigrationRule // VAL1-InventoryChanged-001
            {
                RuleId = "VAL1-InventoryChanged-001",
                Strategy = StrategyKind.TrailingConstantArg,
                DeclaringTypeName = "Inventory",
                MemberName = "Changed",
                OldParamTypeFullNames = new List<string> { },
                NewParamCount = 2,
                NewTrailingArgs = new List<NewArgSpec> { new NewArgSpec(ArgKind.ConstantOpCode, "System.Boolean", ConstantOpCodeName:"Ldc_I4_0"), new NewArgSpec(ArgKind.ConstantOpCode, "System.Boolean", ConstantOpCodeName:"Ldc_I4_0") },
                OldApiSignature = "void Inventory.Changed()",
                NewApiSignature = "void Inventory.Changed(bool success, bool cheatedStateChanged)",
                TransformationDescription = "Push `false, false` (two Ldc_I4_0) before the call, retarget to the 2-parameter overload.",
                EvidenceReason = "Surveyed 22 in-game call sites: 19 of 22 (86%) pass false for BOTH new parameters. Counterintuitive at first glance (why would a method named \"Changed\" default `success` to false?) but the data is unambiguous — most internal calls are routine bookkeeping notifications, not explicit success-flagged gameplay events. Went with the survey over the naming intuition, same lesson as AttachArmor above.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First found in ModAuthorG-SmarterContainers/SmartContainers.dll (Inventory_Patch.AddItemToContainer).",
            },
            new MigrationRule // VAL1-ItemDropOnCreateNew-001
            {
                RuleId = "VAL1-ItemDropOnCreateNew-001",
                Strategy = StrategyKind.TrailingConstantArg,
                DeclaringTypeName = "ItemDrop",
                MemberName = "OnCreateNew",
                OldParamTypeFullNames = new List<string> { "UnityEngine.GameObject" },
                NewParamCount = 2,
                NewTrailingArgs = new List<NewArgSpec> { new NewArgSpec(ArgKind.ConstantOpCode, "System.Boolean", ConstantOpCodeName:"Ldc_I4_0") },
                OldApiSignature = "void ItemDrop.OnCreateNew(GameObject)",
                NewApiSignature = "void ItemDrop.OnCreateNew(GameObject, bool cheated)  — a second overload, OnCreateNew(ItemDrop, bool), also exists; matching on the old GameObject-typed parameter disambiguates to the correct one",
                TransformationDescription = "Push `false` (Ldc_I4_0) before the call, retarget to the (GameObject, bool) overload specifically (not the (ItemDrop, bool) one).",
                EvidenceReason = "Surveyed 9 in-game call sites. Several pass a computed expression for `cheated` (e.g. derived from PlayerProfile.s_bypassCheatChecks) rather than a bare constant, but multiple others pass a literal false directly, and every affected call site in the mods found so far (tree-log destruction dropping wood) is a normal gameplay event, not an admin/cheat context — consistent with false across every other \"cheated\"-named parameter found in this whole investigation (CookingStation.SetSlot, CookingStation.GetSlot).",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First found in ModAuthorD-Wizardry/Wizardry.dll (six near-identical *TreeLog_Destroy_Patch.Postfix / *TreeShoot_Destroy_Patch.Postfix methods).",
            },
            new MigrationRule // VAL1-EnvManGetBiome-001
            {
                RuleId = "VAL1-EnvManGetBiome-001",
                Strategy = StrategyKind.ReturnFieldExtraction,
                DeclaringTypeName = "EnvMan",
                MemberName = "GetBiome",
                OldParamTypeFullNames = new List<string> { },
                OldReturnTypeFullName = "Heightmap/Biome",
                ExtractFieldName = "Biome",
                ExpectedFieldTypeFullName = "Heightmap/Biome",
                OldApiSignature = "Heightmap.Biome EnvMan.GetBiome()",
                NewApiSignature = "BiomeSector EnvMan.GetBiome()  — BiomeSector.Biome : Heightmap.Biome holds the equivalent value",
                TransformationDescription = "Retarget the call to the real (BiomeSector-returning) GetBiome, then insert `ldfld Heightmap/Biome BiomeSector::Biome` immediately after it, restoring the exact value old callers expected on the stack.",
                EvidenceReason = "Not a parameter change — Iron Gate wrapped the old direct enum return in a richer BiomeSector struct (which also carries type info, neighbors, height range, discovery state, etc.) as part of the broader 1.0 zone-system rework. Confirmed BiomeSector.Biome is exactly the old return type. Verified by dumping the full IL of two of the six affected methods (PineTreeLog_Destroy_Patch.Postfix, YggdrasilTreeShoot_Destroy_Patch.Postfix): both immediately `stloc` the return value and use it in a bitwise-AND biome-flag check — the simple \"treat it as an opaque value used right away\" case this strategy is safe for. Did not verify this against every possible consumption pattern (e.g. a value cached across a long-lived field) — re-verify call-site shape before reapplying to a future EnvMan.GetBiome() break in a structurally different mod.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First found in ModAuthorD-Wizardry/Wizardry.dll, all 6 call sites structurally identical (PineTreeLog/AncientTreeLog/FirTreeLog/BirchTreeLog/YggdrasilTreeLog/YggdrasilTreeShoot _Destroy_Patch.Postfix). First use of the ReturnFieldExtraction strategy — new strategy added specifically because this shape doesn't fit any of the other three.",
            },
            new MigrationRule // VAL1-AttackGetAttackEitr-HarmonyDisambig-001
            {
                RuleId = "VAL1-AttackGetAttackEitr-HarmonyDisambig-001",
                Strategy = StrategyKind.HarmonyDisambiguation,
                DeclaringTypeName = "Attack",
                MemberName = "GetAttackEitr",
                ChosenOverloadParamTypeFullNames = new string[] { "Character", "ItemDrop/ItemData" },
                RequiresPatchClassFullName = "ValheimCuisine.ValheimCuisinePlugin/StaffEitrReduction_Patch",
                OldApiSignature = "[HarmonyPatch(typeof(Attack), \"GetAttackEitr\")]  — ambiguous as of 1.0: Attack now has GetAttackEitr() and GetAttackEitr(Character, ItemData)",
                NewApiSignature = "[HarmonyPatch(typeof(Attack), \"GetAttackEitr\", new[] { typeof(Character), typeof(ItemDrop.ItemData) })]",
                TransformationDescription = "Rewrite the [HarmonyPatch] custom attribute's constructor to the (Type, string, Type[]) overload, explicitly selecting the (Character, ItemData) overload.",
                EvidenceReason = "NOT purely signature-derived — this is the one migration in the set that required inferring the ORIGINAL mod author's intent, not just matching a new signature. The patch class is named StaffEitrReduction_Patch: a per-attack, per-weapon eitr-cost adjustment needs to know which character and which weapon are attacking, which only the (Character, ItemData) overload provides; the parameterless overload is a convenience wrapper with no such context. Because a wrong choice here would NOT throw (both overloads are valid, resolvable methods) — it would silently patch the wrong one and produce a hard-to-notice gameplay bug — this rule is deliberately scoped to the exact patch class it was verified against (RequiresPatchClassFullName) rather than being applied to any mod that merely has an ambiguous GetAttackEitr patch. IsGeneric=false: the engine must never auto-select an overload for a NEW ambiguous target by heuristic, even though this specific, already-reviewed answer is safe to keep reapplying if the same patch class name reappears (e.g., in a future Cuisine version).",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = false,
                Notes = "Found only in ModAuthorA-ValheimCuisine 2.2.8. If another mod is found with its own ambiguous GetAttackEitr patch under a different class name, that is a NEW case requiring its own review — do not extend this rule's scope to cover it.",
            },
            new MigrationRule // VAL1-PieceTableSetCategory-HarmonyDisambig-002
            {
                RuleId = "VAL1-PieceTableSetCategory-HarmonyDisambig-002",
                Strategy = StrategyKind.HarmonyDisambiguation,
                DeclaringTypeName = "PieceTable",
                MemberName = "SetCategory",
                ChosenOverloadParamTypeFullNames = new string[] { "System.Int32" },
                RequiresPatchClassFullName = "SearsCatalog.PieceTablePatch",
                OldApiSignature = "class-level [HarmonyPatch(typeof(PieceTable))] + a Postfix method's own [HarmonyPatch(\"SetCategory\")] — a SPLIT declaration (the two pieces live on different attributes at different levels), ambiguous as of 1.0: PieceTable now has SetCategory(int) and SetCategory(Piece.PieceCategory)",
                NewApiSignature = "[HarmonyPatch(typeof(PieceTable), \"SetCategory\", new[] { typeof(int) })] placed directly on the Postfix method (consolidating both pieces), class-level Type-only attribute left in place",
                TransformationDescription = "Locate the patch method whose merged class-level + method-level [HarmonyPatch] attributes resolve to (PieceTable, SetCategory) with no explicit overload array; remove that method's own contributing attribute and replace it with one consolidated (Type, string, Type[]) attribute selecting the (int index) overload.",
                EvidenceReason = "Confirmed via a real runtime crash, not just static ambiguity: SearsCatalog 1.8.0 throws `AmbiguousMatchException` / `HarmonyException: Ambiguous match for HarmonyMethod[(class=PieceTable, methodname=SetCategory, type=Normal, args=undefined)]` during Chainloader startup (Main Menu Test #1 LogOutput.log). The engine's own Harmony-ambiguity scanner initially missed this because it only recognized a single attribute carrying both (Type, string) together — SearsCatalog's PieceTablePatch class splits them: `[HarmonyPatch(typeof(PieceTable))]` on the class, `[HarmonyPatch(\"SetCategory\")]` on the SetCategoryPostfix method (confirmed via decompilation: PieceTablePatch also has PrevCategoryPostfix/NextCategoryPostfix targeting PieceTable.PrevCategory/PrevCategory, each unambiguous — only SetCategory has 2 overloads). SetCategoryPostfix() itself takes zero parameters (no __instance, no args), so its own behavior is insensitive to which overload fires — the ambiguity is purely about which Harmony can attach to. Overload choice verified from the real UI call chain, not guessed: Hud.OnLeftClickCategory -> Player.SetBuildCategory(int) -> PieceTable.SetCategory(int) is the exact path exercised when a player clicks a category tab in the build panel — the natural companion event to the same class's already-unambiguous Prev/NextCategory (arrow-click) hooks, and consistent with SearsCatalog's own purpose (resizing/repositioning the build panel). The other overload, SetCategory(Piece.PieceCategory), is only reachable via Player.SetSelectedPiece, an internal/programmatic path unrelated to a build-panel UI mod. IsGeneric=false, same reasoning as VAL1-AttackGetAttackEitr-HarmonyDisambig-001: a wrong choice here would not throw, it would silently attach to the wrong overload and produce a hard-to-notice UI bug, so this rule is scoped only to the exact reviewed patch class.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = false,
                Notes = "Found only in ComfyMods-SearsCatalog 1.8.0. Also motivated a generalization of the engine's Harmony-ambiguity scanner and disambiguation-applier themselves (RuleEngine.MergeHarmonyAttrs) to recognize class-level/method-level split declarations generally, not just this one mod — but the overload CHOICE here remains scoped to this exact patch class, per the same non-generic rationale as VAL1-AttackGetAttackEitr-HarmonyDisambig-001.",
            },
            new MigrationRule // VAL1-ZRoutedRpcEverybody-LiteralFieldInline-001
            {
                RuleId = "VAL1-ZRoutedRpcEverybody-LiteralFieldInline-001",
                Strategy = StrategyKind.LiteralFieldInline,
                DeclaringTypeName = "ZRoutedRpc",
                OldFieldName = "Everybody",
                ExpectedFieldTypeFullName = "System.Int64",
                OldApiSignature = "ldsfld System.Int64 ZRoutedRpc::Everybody  (real static-field load against what the mod's compiled code expects to be a genuine runtime static field)",
                NewApiSignature = "ZRoutedRpc.Everybody is now `public const long Everybody = 0` — a compile-time Literal field with no runtime storage slot. Any `ldsfld` against it throws MissingFieldException at JIT time (\"Due to: Using static instructions with literal field\"), even though the field's name and type still resolve fine under ordinary name/type lookup.",
                TransformationDescription = "For each `ldsfld System.Int64 ZRoutedRpc::Everybody` instruction, read the field's actual Constant value from the CURRENT assembly_valheim.dll (never hardcode the expected value — verify it fresh against the installed game build every time), then replace the ldsfld with `ldc.i8 <that verified value>`. Only ldsfld is supported: a matching `stsfld` (store) or `ldsflda` (address-of) has no meaningful translation to a constant load and must cause the engine to refuse the transformation for that DLL and report it, not guess.",
                EvidenceReason = "Direct inspection of the currently installed assembly_valheim.dll confirms ZRoutedRpc.Everybody is [Public, Static, Literal, HasDefault] with compiled-in constant value 0 — Cecil's own `.Resolve()` reports this field as resolving successfully (name and type match), which is exactly why a naive resolution-based scanner misses this break entirely; the actual failure only manifests at Mono/CLR JIT time against the specific opcode used. Verified as the root cause of a real, reproducible runtime crash: ModAuthorE-Backpacks 1.3.8 throws `MissingFieldException: Field not found: .ZRoutedRpc.Everybody Due to: Using static instructions with literal field`, rethrown as `TypeInitializationException` for `Backpacks.Backpacks..cctor()`, because its embedded ServerSync.ConfigSync code contains three `ldsfld ZRoutedRpc::Everybody` sites (in sendZPackage(), AddConfigEntry's closure, and AddCustomValue's closure). A broader survey of the installed modpack found the identical embedded-ServerSync pattern (same three call sites, byte-identical ServerSync source) in 8 further mods — ModAuthorB-Wisdom, MonsterLabZFix-MonsterLabZ, OdinPlus-OdinBanners, OdinPlus-OdinsSteelworks, ModAuthorD-Monstrum, ModAuthorD-Wizardry, ModAuthorA-ValheimCuisine, and ModAuthorC-Pets (RavenHeimPets) — all carrying the identical latent break, though only Backpacks visibly crashes today because its ServerSync usage happens to run unconditionally in a static constructor rather than lazily on a later config-sync event.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.12 (Steam build 25253764)",
                IsGeneric = true,
                Notes = "First applied to ModAuthorE-Backpacks 1.3.8 (3 ldsfld sites, all inside embedded ServerSync.ConfigSync code) via a single-target, single-rule PoC shadow-cache loader — end-to-end proof that the external-mirrored-shadow-cache architecture (Mechanism A global Assembly.LoadFile prefix, in-memory Cecil transform, validated output materialized to a cache directory outside BepInEx's plugin/patcher enumeration, loaded via Assembly.LoadFile(shadowPath)) produces a real, file-backed Assembly.Location — eliminating both the original MissingFieldException/TypeInitializationException crash AND the secondary Assembly.Location==\"\" ArgumentException that a plain Assembly.Load(byte[]) approach caused in Backpacks.Awake(). Backpacks was subsequently removed from the target modpack (unrelated, separate Inventory.AddItem Harmony target-resolution break in its own code — see VAL1-InventoryAddItem-001; not a LiteralFieldInline concern) — its role here was purely as the PoC validation target, and its removal doesn't affect this rule's validity. The loader was then generalized (RuleEngine.cs, shared between the CLI scanner and the runtime PoC via linked source) to drive from Rules.All against every plugin DLL rather than one hardcoded target. Post-generalization dry-run (`engine dryrun`) confirms this rule applies cleanly, in combination with other rules where applicable, to 7 mods currently in the target modpack: ModAuthorB-Wisdom, MonsterLabZFix-MonsterLabZ, OdinPlus-OdinBanners, OdinPlus-OdinsSteelworks, ModAuthorC-Pets (RavenHeimPets), ModAuthorD-Monstrum, and ModAuthorA-ValheimCuisine — each independently re-verified against current, restored-to-original bytes, not assumed from the original survey. ModAuthorD-Wizardry, also on the original survey, no longer needs this rule: a genuine author update superseded it before this rule's generalization. This rule only knows how to translate `ldsfld` — if a future mod's compiled code is ever found using `stsfld` or `ldsflda` against this same field, that is new, unreviewed semantics requiring its own analysis before extending this rule.",
            },
            new MigrationRule // VAL1-CuisineFreydisPostfix-NullGuard-001
            {
                RuleId = "VAL1-CuisineFreydisPostfix-NullGuard-001",
                Strategy = StrategyKind.StructuralNullGuard,
                RequiresAssemblyName = "ValheimCuisine",
                RequiresAssemblyVersions = new string[] { "2.2.8.0", "2.2.9.0" },
                RequiresPatchClassFullName = "ValheimCuisine.ValheimCuisinePlugin/FreydisPatch",
                MemberName = "Postfix",
                GuardComponentTypeFullName = "ValheimCuisine.ValheimCuisinePlugin/FreydisCollector",
                GuardFirstDereferenceFieldName = "m_spawnPoint",
                OldApiSignature = "FreydisPatch.Postfix(ZNetScene) assumes `GameObject.AddComponent<FreydisCollector>()` always returns a live component and immediately stores through it (`stfld FreydisCollector::m_spawnPoint`).",
                NewApiSignature = "Same method, with one added check after the AddComponent result is stored: if the result is null (UnityEngine.Object::op_Inequality(V, null) is false) the void postfix returns immediately.",
                TransformationDescription = "Insert `ldloc V; ldnull; call UnityEngine.Object::op_Inequality; brtrue.s <existing nop>; ret` immediately after the `stloc V` that follows `AddComponent<FreydisCollector>()` and before the following `nop`. Applied only when the exact anchor matches: assembly ValheimCuisine 2.2.8.0; static void FreydisPatch.Postfix(ZNetScene) with no exception handlers; exactly one GetComponent<FreydisCollector> and one AddComponent<FreydisCollector>; the full instruction sequence GetComponent -> stloc V -> ==null test -> AddComponent -> stloc V -> [insertion point] -> get_transform/FindChildRecursive(\"SpawnPoint\") -> stfld FreydisCollector::m_spawnPoint with identical local usage; no other branch targets the insertion point. Any deviation refuses the transformation for that method. Nothing else in the assembly is modified. Freydis is NOT made functional.",
                EvidenceReason = "Static + runtime evidence chain, not a log-line inference. (1) Pristine ValheimCuisine 2.2.8 (SHA-256 93d86e5c...) and the earlier compat-patched build contain byte-identical FreydisPatch.Postfix IL (196 lines each), identical FreydisCollector type shape and identical embedded resources; neither the 7-fix Cecil rewrite nor any LegacyCompat rule touches Freydis, so the defect is upstream. (2) IL_0092 `stloc.s V_4` stores the AddComponent<FreydisCollector>() result; IL_00bd `stfld m_spawnPoint` dereferences it with no null check in between. (3) Every session log shows Unity's own `The script 'FreydisCollector' could not be instantiated!` immediately before the NullReferenceException at FreydisPatch.Postfix, thrown from the Harmony postfix on ZNetScene.Awake. (4) Unity disables a component whose Awake throws, so ZNetScene never runs Update: reload diagnostics (ReloadDiag v0.2) recorded `ZNetScene enabled=False` with every creation-pipeline counter at 0 and the player never spawned. (5) With ValheimCuisine disabled and nothing else changed, the same saved world reloaded normally: ZNetScene enabled, Update=1323, CreateObject=9679, IsAreaReady true, SpawnPlayer reached. (6) A Harmony postfix exception also aborts every lower-priority ZNetScene.Awake postfix (Jotunn OnPrefabsRegistered, Jewelcrafting ForcePet, Marketplace client modules, ...), so the failure has effects beyond Cuisine itself. (7) 2026-09-21 re-review for ValheimCuisine 2.2.9 (SHA-256 f78f5298...): the complete FreydisPatch.Postfix IL is identical to pristine 2.2.8 (195 instructions, no exception handlers, identical offsets, opcodes and operands, verified by a Cecil instruction dump of both assemblies), so the unchecked AddComponent<FreydisCollector>() dereference is still present upstream and the same structural anchor applies. Only the reviewed assembly-version set changed (2.2.8.0 and 2.2.9.0); every structural check is unchanged. The 2.2.9 changelog entry (\"Fixed errors to work with Valheim 1.0\") did not touch FreydisPatch.",
                VerifiedAgainstValheimBuild = "Valheim 1.0.15",
                IsGeneric = false,
                Notes = "EXPLICIT EXCEPTION to the framework's normal \"never suppress or hide an exception\" policy. Justification: this null dereference does not merely fail one mod feature; because it escapes from a Harmony postfix on ZNetScene.Awake it makes Unity disable the ZNetScene component, which prevents every saved-world reload (fresh worlds only work because their instances are created together with their ZDOs). The guard therefore prevents ONE specific, evidence-proven exception at ONE reviewed site and nothing else. It does not swallow exceptions generically (no try/catch is added), does not alter Unity's own `could not be instantiated` warning (emitted by the engine inside AddComponent, before the guard runs), does not attempt to make Freydis work (when the collector cannot be created the postfix simply ends, exactly as Freydis is already non-functional), and leaves every other Cuisine behaviour untouched. IsGeneric=false: it must never be applied to any other assembly, type, method or component. If a future Cuisine version changes this method the anchor refuses and the failure is reported, not approximated. Whether the underlying `could not be instantiated` condition depends on shadow-cache loading (Assembly.LoadFile of a copy) is NOT established statically and is independent of this rule.",
            },
        };
    }
}
