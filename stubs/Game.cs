// Stand-in for the game's classes (global namespace): a plain replacement written from what the
// plugin reads and calls. The host fills the fields; methods have the plainest behaviour their names give.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Skills
{
  public enum SkillType { None, WoodCutting, Pickaxes, Fishing, Cooking, Crafting, Swim, Jump, Run, Sneak, Ride }

  public class SkillDef
  {
    public SkillType m_skill;
    public Sprite m_icon;
  }

  public class Skill(SkillDef info)
  {
    public SkillDef m_info = info;
    public float m_level;
    public float m_accumulator;

    /// <summary>A level takes as much as the next level's number.</summary>
    public float GetNextLevelRequirement() => m_level + 1f;
    public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
  }

  public List<SkillDef> m_skills = [];
  public Dictionary<SkillType, Skill> m_skillData = [];
  public float m_DeathLowerFactor = 0.25f;

  public Skill GetSkill(SkillType skillType)
  {
    if (!m_skillData.TryGetValue(skillType, out Skill skill))
      m_skillData[skillType] = skill = new Skill(m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType });
    return skill;
  }

  public List<Skill> GetSkillList() => m_skillData.Values.ToList();

  /// <summary>Adds factor to the accumulator; each full accumulator is one more level.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void RaiseSkill(SkillType skillType, float factor = 1f)
  {
    Skill skill = GetSkill(skillType);
    if (skill.m_level >= 100f) return;
    skill.m_accumulator += factor;
    while (skill.m_level < 100f && skill.m_accumulator >= skill.GetNextLevelRequirement())
    {
      skill.m_accumulator -= skill.GetNextLevelRequirement();
      skill.m_level++;
    }
  }

  /// <summary>0 at level 0, 1 at level 100.</summary>
  public float GetSkillFactor(SkillType skillType) => GetSkill(skillType).m_level / 100f;

  /// <summary>The range of the random share of a hit: a quarter wide, rising with the skill.</summary>
  public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
  {
    min = Mathf.Lerp(0.25f, 0.75f, GetSkillFactor(skillType));
    max = min + 0.25f;
  }
}

public class Player : MonoBehaviour
{
  public static Player m_localPlayer;
  public Skills m_skills = new();
  public Inventory m_inventory = new();
  public HashSet<string> m_knownBiome = [];
  public HashSet<string> m_trophies = [];
  public HashSet<string> m_knownRecipes = [];
  public HashSet<string> m_knownMaterial = [];
  public Dictionary<string, int> m_knownStations = [];
  public CraftingStation m_currentStation;
  public float m_timeSinceDeath = 999999f;
  public float m_hardDeathCooldown = 600f;
  public float m_swimStaminaDrainMinSkill = 5f;
  public float m_swimStaminaDrainMaxSkill = 2f;

  public Skills GetSkills() => m_skills;
  public Inventory GetInventory() => m_inventory;
  public List<string> GetTrophies() => m_trophies.ToList();
  public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
  public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
  public bool KnowStationLevel(string name, int level) => m_knownStations.TryGetValue(name, out int known) && known >= level;
  public CraftingStation GetCurrentCraftingStation() => m_currentStation;
  /// <summary>A death long enough after the last one is a hard death, which costs skills.</summary>
  public bool HardDeath() => m_timeSinceDeath > m_hardDeathCooldown;
}

public class Inventory
{
  public List<ItemDrop.ItemData> m_inventory = [];
  public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
}

public class ItemDrop : MonoBehaviour
{
  public class ItemData
  {
    public enum ItemType { Material, Trophy, Tool }

    public class SharedData
    {
      public string m_name = "";
      public ItemType m_itemType;
      public string m_dlc = "";
      public Sprite[] m_icons = [];
      public Attack m_attack;
    }

    public SharedData m_shared = new();
    public int m_stack = 1;

    public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();
  }

  public ItemData m_itemData = new();
}

public class Attack
{
  public GameObject m_attackProjectile;
}

public class FishingFloat : MonoBehaviour
{
  public float m_pullStaminaUseMaxSkillMultiplier = 0.5f;
  public float m_pullLineSpeed = 1f;
  public float m_pullLineSpeedMaxSkill = 2f;
}

public class Piece
{
  public class Requirement
  {
    public ItemDrop m_resItem;
    public int m_amount = 1;
    public bool m_upgraderResource;
  }
}

public class CraftingStation : MonoBehaviour
{
  public string m_name = "";
}

public class Recipe : UnityEngine.Object
{
  public ItemDrop m_item;
  public bool m_enabled = true;
  public Piece.Requirement[] m_resources = [];
  public bool m_requireOnlyOneIngredient;
  public CraftingStation m_craftingStation;
  public int m_minStationLevel = 1;
}

public class ObjectDB : MonoBehaviour
{
  public static ObjectDB instance;
  public List<GameObject> m_items = [];
  public List<Recipe> m_recipes = [];

  /// <summary>The recipe that makes that item.</summary>
  public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(r => r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class DLCMan
{
  public static DLCMan instance = new();
  public HashSet<string> m_installed = [];
  public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public class ZNetScene : MonoBehaviour
{
  public static ZNetScene instance;
  public List<GameObject> m_prefabs = [];
}

public class Character : MonoBehaviour
{
  public string m_name = "";
  public bool m_boss;
  public string m_defeatSetGlobalKey = "";
}

public class CharacterDrop : MonoBehaviour
{
  public class Drop
  {
    public GameObject m_prefab;
  }

  public List<Drop> m_drops = [];
}

public enum GlobalKeys { DeathSkillsReset }

public class ZoneSystem : MonoBehaviour
{
  public static ZoneSystem instance;
  public HashSet<string> m_globalKeys = [];
  public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
  public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
}

public class Heightmap
{
  [Flags]
  public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, AshLands = 64 }
}

public static class BiomeSector
{
  public static string GetBiomeName(Heightmap.Biome biome) => "$biome_" + biome.ToString().ToLower();
}

/// <summary>Replaces each $token by its text in the table that the host fills, or leaves it.</summary>
public class Localization
{
  public static Localization instance = new();
  public string m_language = "English";
  public Dictionary<string, string> m_translations = [];

  public string GetSelectedLanguage() => m_language;
  public string Localize(string text)
    => Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
}

/// <summary>Records each time it plays, in the engine's list of what the frame played.</summary>
public class EffectList
{
  public string m_name = "";
  /// <summary>
  /// The game's EffectList instantiates its effect prefabs at the given position and rotation; this
  /// one creates nothing and only records its name.
  /// </summary>
  public void Create(Vector3 basePos, Quaternion baseRot) => Engine.Played.Add("effect " + m_name);
}

public class GuiBar : MonoBehaviour
{
  public RectTransform m_bar;
}

public class Hud : MonoBehaviour
{
  public static Hud instance;
  public bool m_userHidden;
  public RectTransform m_staminaBar2Root;
  public GuiBar m_staminaBar2Fast, m_staminaBar2Slow;

  public static bool IsUserHidden() => instance && instance.m_userHidden;
}

public class Minimap : MonoBehaviour
{
  public static Minimap instance;
  public GameObject m_smallRoot;
  public UnityEngine.UI.Image m_mapImageSmall;
  public int m_textureSize;
  public float m_pixelSize;
  public bool[] m_explored = [];
}

public class StoreGui : MonoBehaviour
{
  public static StoreGui instance;
  public EffectList m_buyEffects = new() { m_name = "buy" };
}

public class InventoryGui : MonoBehaviour
{
  public static InventoryGui instance;
  public EffectList m_openInventoryEffects = new() { m_name = "inventory open" };
  public EffectList m_closeInventoryEffects = new() { m_name = "inventory close" };
  public float m_craftBonusChance = 0.25f;
  public int m_craftBonusAmount = 1;
  public float m_craftDurationSkillMaxDecrease = 0.5f;
}

public static class Game
{
  public static float m_skillReductionRate = 1f;
  public static float m_moveStaminaRate = 1f;
}

/// <summary>The pause menu: Escape shows it, or hides it when shown.</summary>
public class Menu : MonoBehaviour
{
  public static Menu instance;
  public bool m_visible;

  public static bool IsVisible() => instance && instance.m_visible;

  private void Update()
  {
    if (!Input.GetKeyDown(KeyCode.Escape)) return;
    if (m_visible) m_visible = false;
    else Show();
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Show() => m_visible = true;
}

public static class ZCursor
{
  public static CursorLockMode LockState;
  public static bool Visible;
  public static void Show() => Visible = true;
}

/// <summary>The game camera takes the cursor back every frame.</summary>
public class GameCamera : MonoBehaviour
{
  private void Update() => UpdateMouseCapture();

  [MethodImpl(MethodImplOptions.NoInlining)]
  private void UpdateMouseCapture()
  {
    ZCursor.LockState = CursorLockMode.Locked;
    ZCursor.Visible = false;
  }
}

public class PlayerController : MonoBehaviour
{
  /// <summary>Whether a window takes the player's input; the game's own is the menu.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  public bool InInventoryEtc() => Menu.IsVisible();
}

public class Chat : MonoBehaviour
{
  public static Chat instance;
  public bool m_hasFocus;
  public bool HasFocus() => m_hasFocus;
}

public class Console : MonoBehaviour
{
  public static Console instance;
  public bool m_visible;
  public static bool IsVisible() => instance && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
  public static TextInput instance;
  public bool m_visible;
  public static bool IsVisible() => instance && instance.m_visible;
}
