/*
 * Test data: a mod built against the old game shapes. Each call site or patch class below is one
 * that a rule of Rules.All targets, under the class names the rules name; CountFish, CategoryPatch
 * and UpdateCookingTranspiler are what no rule covers.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimCuisine
{
    public class ValheimCuisinePlugin
    {
        public Inventory m_inventory;
        public EffectList m_effects;
        public PieceTable m_pieceTable;

        public GameObject[] Cook(Transform parent)
        {
            // The legacy Changed() takes no arguments; after repair the call passes false, false
            // to Changed(bool, bool).
            m_inventory.Changed();
            // Five arguments against the current six-parameter Create; repair appends a default
            // ZDOID built in a fresh local.
            return m_effects.Create(default(Vector3), default(Quaternion), parent, 1f, 0);
        }

        /// <summary>
        /// The conditional compiles to two paths that meet at the call, so the false pushed by
        /// repair must become the branch target. Of the two two-parameter overloads, the one that
        /// takes a GameObject first is chosen.
        /// </summary>
        public static void DropLog(GameObject log, bool burnt) => ItemDrop.OnCreateNew(burnt ? null : log);

        /// <summary>
        /// Twelve arguments here; the current constructor takes thirteen, with
        /// hideBehindDevCommands inserted before the options fetcher, which is passed as null.
        /// </summary>
        public Terminal.ConsoleCommand RegisterCommand(Terminal.ConsoleEvent action)
            => new Terminal.ConsoleCommand("cuisine", "lists the recipes", action, false, false, false, false, false, null, false, false, false);

        /// <summary>
        /// In the current game this name is a HashSet, so the read is retargeted to
        /// m_availablePiecesByCategory, the list of lists this field held before.
        /// </summary>
        public int CountCategories() => m_pieceTable.m_availablePieces.Count;

        /// <summary>
        /// The current GetBiome returns a BiomeSector, so its Biome field is loaded after the call
        /// to keep the old return type.
        /// </summary>
        public static Heightmap.Biome CurrentBiome() => EnvMan.instance.GetBiome();

        /// <summary>
        /// Compiled as an ldsfld of a static field. In the current game Everybody is a const with
        /// no storage, so the read is replaced by the constant itself.
        /// </summary>
        public static long RpcTarget() => ZRoutedRpc.Everybody;

        /// <summary>
        /// CountItems exists only in the old shape and no rule supplies it, so the scan reports it
        /// as unknown.
        /// </summary>
        public int CountFish() => m_inventory.CountItems("Fish");

        public static class CookingStationPatches
        {
            public static bool UpdateCooking_Complete_Prefix(CookingStation __instance)
            {
                // The current GetSlot adds an out bool; repair passes the address of a new local
                // whose value is then ignored.
                __instance.GetSlot(0, out string itemName, out float cookedTime, out CookingStation.Status status);
                return status != CookingStation.Status.Done;
            }
        }

        /// <summary>
        /// The matcher anchors on IsFireLit, which the current game names IsHeatSourceLit; the scan
        /// flags this as a transpiler anchor risk and leaves it unchanged.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        public static class UpdateCookingTranspiler
        {
            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
                => new CodeMatcher(instructions)
                    .MatchStartForward(new CodeMatch(OpCodes.Call, AccessTools.Method(typeof(CookingStation), "IsFireLit")))
                    .InstructionEnumeration();
        }

        /// <summary>
        /// GetAttackEitr now has two overloads, so a patch by name alone is ambiguous; repair adds
        /// the Character and ItemDrop.ItemData parameter types to the attribute.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "GetAttackEitr")]
        public static class StaffEitrReduction_Patch
        {
            /// <summary>
            /// Halves the result: an attack eitr of 10 becomes 5.
            /// </summary>
            public static void Postfix(ref float __result) => __result *= 0.5f;
        }

        /// <summary>
        /// Targets the same ambiguous SetCategory as PieceTablePatch, but no rule covers this
        /// class, so it stays as found.
        /// </summary>
        [HarmonyPatch(typeof(PieceTable), "SetCategory")]
        public static class CategoryPatch
        {
            public static void Postfix() { }
        }

        public class FreydisCollector : MonoBehaviour
        {
            public Transform m_spawnPoint;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public static class FreydisPatch
        {
            /// <summary>
            /// The scan matches this postfix exactly under the structural null-guard rule; repair
            /// adds a guard on the FreydisCollector local that returns early.
            /// </summary>
            public static void Postfix(ZNetScene __instance)
            {
                GameObject freydis = __instance.GetPrefab("Freydis");
                FreydisCollector collector = freydis.GetComponent<FreydisCollector>();
                if (collector == null)
                {
                    collector = freydis.AddComponent<FreydisCollector>();
                }
                Transform spawnPoint = FindChildRecursive(freydis.transform, "SpawnPoint");
                collector.m_spawnPoint = spawnPoint != null ? spawnPoint : freydis.transform;
            }

            /// <summary>
            /// Always returns null, so the spawn point falls back to the prefab's own transform,
            /// which GameObject.transform adds if absent.
            /// </summary>
            public static Transform FindChildRecursive(Transform parent, string name) => null;
        }
    }
}

namespace SearsCatalog
{
    /// <summary>
    /// The type is given on the class and the method name on the method. Repair writes PieceTable,
    /// SetCategory and System.Int32 onto the method's attribute to pick the int overload.
    /// </summary>
    [HarmonyPatch(typeof(PieceTable))]
    public static class PieceTablePatch
    {
        [HarmonyPostfix]
        [HarmonyPatch("SetCategory")]
        public static void SetCategoryPostfix() { }
    }
}
