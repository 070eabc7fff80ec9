/*
 * Stand-in for the game's assembly_valheim, which is not rebuilt: the current (1.0) shape of each
 * member that the exercised rules of Rules.All target, and what the test mod calls. Built with the
 * LEGACY symbol (stubs/ValheimLegacy) it gives the old shapes that the test mod compiles against.
 * Both builds carry the same assembly version. The patcher reads it with Mono.Cecil and never runs
 * it.
 */
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
}

public class ZNetScene : MonoBehaviour
{
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake() { }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out var prefab) ? prefab : null;
}

public class ZRoutedRpc
{
#if LEGACY
    public static long Everybody = 0L;
#else
    public const long Everybody = 0L;
#endif
}

public class Character : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }

#if LEGACY
    public static void OnCreateNew(GameObject go) { }
#else
    public static void OnCreateNew(ItemDrop item, bool cheated) { }

    public static void OnCreateNew(GameObject go, bool cheated) { }
#endif
}

public class Attack
{
    public float m_attackEitr;

    public float GetAttackEitr() => m_attackEitr;
#if !LEGACY
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => m_attackEitr;
#endif
}

public class Inventory
{
    public int m_changes;

#if LEGACY
    public void Changed() => m_changes++;

    public int CountItems(string name) => 0;
#else
    public void Changed(bool success, bool cheatedStateChanged) => m_changes++;
#endif
}

public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1
#if !LEGACY
        , ZDOID gamepadEffectsExclusiveToPlayer = default
#endif
        ) => new GameObject[0];
}

public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }

    public float m_cookedTime;

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status
#if !LEGACY
        , out bool cheated
#endif
        )
    {
        itemName = "";
        cookedTime = m_cookedTime;
        status = Status.NotDone;
#if !LEGACY
        cheated = false;
#endif
    }

#if LEGACY
    private bool IsFireLit() => true;

    private void UpdateCooking() { if (IsFireLit()) m_cookedTime += 1f; }
#else
    private bool IsHeatSourceLit() => true;

    private void UpdateCooking() { if (IsHeatSourceLit()) m_cookedTime += 1f; }
#endif
}

public class Terminal
{
    public class ConsoleEventArgs { }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleCommand
    {
        public string Command;
        public string Description;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
#if !LEGACY
            bool hideBehindDevCommands = false,
#endif
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command;
            Description = description;
        }
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }
}

public class PieceTable
{
#if LEGACY
    public List<List<Piece>> m_availablePieces = new List<List<Piece>>();
#else
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();
#endif
    public Piece.PieceCategory m_selectedCategory;

    public void SetCategory(int index) => m_selectedCategory = (Piece.PieceCategory)index;
#if !LEGACY
    public void SetCategory(Piece.PieceCategory category) => m_selectedCategory = category;
#endif
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, BlackForest = 8 }
}

public struct BiomeSector
{
    public Heightmap.Biome Biome;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Heightmap.Biome m_currentBiome;

#if LEGACY
    public Heightmap.Biome GetBiome() => m_currentBiome;
#else
    public BiomeSector GetBiome() => new BiomeSector { Biome = m_currentBiome };
#endif
}
