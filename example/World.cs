/*
 * Build fills the static singletons and a fresh World in a fixed order, and later steps rely on
 * earlier ones: ObjectDB.instance before items, items before recipes and inventory, and ZNetScene
 * and ZoneSystem before bosses. The private helpers share two pieces of state. One is the atlas,
 * whose next free cell is handed out by Spr. The other is the item table keyed by token, which
 * Recipe, the inventory and the bosses look items up in. Load runs last, and the plugin's Awake
 * sees the world as built.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValGazette;
using static Skills;

namespace Example;

/// <summary>
/// The host's part: a small world of the stand-in game (a player with a few skills, a HUD with a
/// stamina bar, a minimap, items, trophies, recipes and bosses), and the plugin loaded into it as
/// the loader does.
/// </summary>
public class World
{
  /// <summary>
  /// Each entry is a token, its English text and its French text, split on '|', so SetLanguage
  /// reads part 1 or part 2; no text may hold a '|' of its own.
  /// </summary>
  private static readonly string[] Texts =
  [
    "skill_woodcutting|Woodcutting|Bûcheronnage", "skill_pickaxes|Pickaxes|Pioches", "skill_fishing|Fishing|Pêche",
    "skill_cooking|Cooking|Cuisine", "skill_crafting|Crafting|Artisanat", "skill_swim|Swim|Nage", "skill_jump|Jump|Saut",
    "skill_run|Run|Course", "skill_sneak|Sneak|Discrétion", "skill_ride|Ride|Équitation",
    "biome_meadows|Meadows|Prairies", "biome_blackforest|Black Forest|Forêt noire", "biome_swamp|Swamp|Marais",
    "biome_mountain|Mountain|Montagne", "biome_plains|Plains|Plaines", "biome_mistlands|Mistlands|Brumes",
    "biome_ashlands|Ashlands|Terres cendrées",
    "enemy_eikthyr|Eikthyr|Eikthyr", "enemy_elder|The Elder|L'Ancien", "enemy_bonemass|Bonemass|Bonemass",
    "enemy_moder|Moder|Moder", "enemy_yagluth|Yagluth|Yagluth", "enemy_queen|The Queen|La Reine",
    "item_match|Match|Allumette", "item_wood|Wood|Bois", "item_resin|Resin|Résine", "item_stone|Stone|Pierre",
    "item_deerhide|Deer hide|Peau de cerf", "item_copper|Copper|Cuivre", "item_tin|Tin|Étain",
    "item_club|Club|Massue", "item_axe_stone|Stone axe|Hache de pierre", "item_helmet_leather|Leather helmet|Casque de cuir",
    "item_knife_copper|Copper knife|Couteau de cuivre", "item_bronze|Bronze|Bronze", "item_fishingrod|Fishing rod|Canne à pêche",
    "item_trophy_boar|Boar trophy|Trophée de sanglier", "item_trophy_deer|Deer trophy|Trophée de cerf",
    "item_trophy_neck|Neck trophy|Trophée de Neck", "item_trophy_skeleton|Skeleton trophy|Trophée de squelette",
    "item_trophy_wolf|Wolf trophy|Trophée de loup", "item_trophy_eikthyr|Eikthyr trophy|Trophée d'Eikthyr",
    "item_trophy_elder|Elder trophy|Trophée de l'Ancien",
    "piece_workbench|Workbench|Établi", "piece_forge|Forge|Forge", "msg_level|level|niveau",
  ];

  /// <summary>
  /// 32 px cells in a 512 px atlas give 16 cells a row and 256 in all; Spr hands them out in order.
  /// </summary>
  public readonly Texture2D Atlas = new(512, 512) { name = "atlas" };
  public Player Player;
  public Skills Skills;
  public Minimap Minimap;
  public Menu Menu;
  public PlayerController Controller;
  public Chat Chat;
  public StoreGui Store;
  public ValGazettePlugin Plugin;

  /// <summary>
  /// Index of the next free atlas cell; each Spr call takes one.
  /// </summary>
  private int _cell;
  /// <summary>
  /// Items by token without the '$', such as "item_wood"; an item must be made before a recipe,
  /// stack or boss names it.
  /// </summary>
  private readonly Dictionary<string, ItemDrop> _items = [];

  public static void SetLanguage(bool french)
  {
    Localization.instance.m_language = french ? "French" : "English";
    // Overwrites each token's text, so a later call switches the language for later Localize
    // calls; texts already localized, such as the known biomes, keep the old one.
    foreach (string[] t in Texts.Select(t => t.Split('|')))
      Localization.instance.m_translations[t[0]] = french ? t[2] : t[1];
  }

  /// <summary>A sprite on the next 32 px cell of the atlas.</summary>
  private Sprite Spr(string name, Vector4 border = default)
  {
    // Cell i sits at column i % 16 and row i / 16: cell 20 gives a rect at (128, 32).
    int i = _cell++;
    return new Sprite { name = name, texture = Atlas, textureRect = new Rect(i % 16 * 32, i / 16 * 32, 32, 32), border = border };
  }

  /// <summary>
  /// AddComponent runs the component's Awake before this returns, so Awake sees none of the fields
  /// the caller sets afterwards.
  /// </summary>
  private static T Add<T>(string name, GameObject parent = null) where T : Component, new()
    => new GameObject(name, parent).AddComponent<T>();

  private static RectTransform Rt(string name, GameObject parent, Rect rect = default)
  {
    RectTransform rt = Add<RectTransform>(name, parent);
    rt.rect = rect;
    return rt;
  }

  private ItemDrop Item(string prefab, string token, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
  {
    ItemDrop item = Add<ItemDrop>(prefab);
    // A '$' token, which Localize replaces and which known materials and Inventory.CountItems
    // match on.
    item.m_itemData.m_shared.m_name = "$" + token;
    item.m_itemData.m_shared.m_itemType = type;
    item.m_itemData.m_shared.m_icons = [Spr(prefab)];
    ObjectDB.instance.m_items.Add(item.gameObject);
    return _items[token] = item;
  }

  private void Recipe(string item, CraftingStation station, int level, bool known, params (string item, int amount)[] needs)
  {
    ObjectDB.instance.m_recipes.Add(new Recipe
    {
      m_item = _items[item], m_craftingStation = station, m_minStationLevel = level,
      m_resources = needs.Select(n => new Piece.Requirement { m_resItem = _items[n.item], m_amount = n.amount }).ToArray(),
    });
    // Recorded by the '$' name, the same string as the item's m_name; Player must already exist.
    if (known) Player.m_knownRecipes.Add("$" + item);
  }

  private void Boss(string key, string name, ItemDrop trophy = null)
  {
    Character c = Add<Character>(name);
    (c.m_boss, c.m_defeatSetGlobalKey, c.m_name) = (true, key, "$enemy_" + name);
    CharacterDrop drop = c.gameObject.AddComponent<CharacterDrop>();
    // Only a boss given a trophy drops one; the Object bool is false only for null.
    if (trophy) drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy.gameObject });
    // Registered as a ZNetScene prefab, so ZNetScene.instance must be set first.
    ZNetScene.instance.m_prefabs.Add(c.gameObject);
  }

  public static World Build(bool french)
  {
    World w = new();
    Screen.width = 1920;
    Screen.height = 1080;
    SetLanguage(french);
    // Characters 32 to 255 plus a few symbols; each Font registers itself with Object when
    // constructed, so both stay findable through Resources.FindObjectsOfTypeAll although nothing
    // here holds them.
    string glyphs = string.Concat(Enumerable.Range(32, 224).Select(c => (char)c)) + "ŒœÉ’—–−×✓◄►·";
    new Font { name = "Norsebold", characters = glyphs };
    new Font { name = "AveriaSerifLibre-Regular", characters = glyphs };

    // HUD: the stamina bar (background, slow and fast fills) under its root.
    Hud hud = Hud.instance = Add<Hud>("hud");
    hud.m_staminaBar2Root = Rt("staminabar", hud.gameObject);
    Image bg = Rt("bkg", hud.m_staminaBar2Root.gameObject).gameObject.AddComponent<Image>();
    (bg.sprite, bg.color) = (w.Spr("bar_bkg", new Vector4(4, 4, 4, 4)), new Color(0.3f, 0.25f, 0.2f));
    Sprite fill = w.Spr("bar_fill", new Vector4(3, 3, 3, 3));
    foreach (string bar in new[] { "slow", "fast" })
    {
      GuiBar gb = Add<GuiBar>(bar, hud.m_staminaBar2Root.gameObject);
      gb.m_bar = Rt("bar", gb.gameObject);
      gb.m_bar.gameObject.AddComponent<Image>().sprite = fill;
      if (bar == "slow") hud.m_staminaBar2Slow = gb; else hud.m_staminaBar2Fast = gb;
    }
    // The inventory panel, whose sprite and material the journal borrows.
    Image panel = Rt("inventory", hud.gameObject).gameObject.AddComponent<Image>();
    (panel.sprite, panel.material) = (w.Spr("woodpanel_playerinventory", new Vector4(8, 8, 8, 8)), new Material { name = "ui" });
    // Like the fonts, kept only as a registered Object; it takes the next atlas cell.
    w.Spr("panel_separator", new Vector4(2, 1, 2, 1));

    // Minimap: a 200 px map at the top right of an overlay canvas, a disc of it explored.
    Canvas canvas = Add<Canvas>("canvas");
    // A Canvas's renderMode defaults to ScreenSpaceOverlay, so the map rect is in screen pixels:
    // 20 px from the right edge and, y up, 100 px from the top.
    Minimap map = w.Minimap = Minimap.instance = Add<Minimap>("minimap", canvas.gameObject);
    map.m_smallRoot = new GameObject("small", map.gameObject);
    map.m_mapImageSmall = Rt("map", map.m_smallRoot, new Rect(1700, 780, 200, 200)).gameObject.AddComponent<Image>();
    (map.m_textureSize, map.m_pixelSize) = (50, 500f);
    // A 50 × 50 grid, row-major: cell i is at x = i % 50, y = i / 50 and is explored where (x −
    // 22)² + (y − 25)² < 60; cell 1272 (22, 25) is, cell 1285 (35, 25) gives 169 and is not.
    map.m_explored = Enumerable.Range(0, 2500).Select(i => (i % 50 - 22) * (i % 50 - 22) + (i / 50 - 25) * (i / 50 - 25) < 60).ToArray();

    // The player and its skills.
    w.Player = Player.m_localPlayer = Add<Player>("player");
    w.Skills = w.Player.m_skills;
    // One definition and icon for every SkillType, None and Ride included.
    w.Skills.m_skills = System.Enum.GetValues<SkillType>().Select(t => new SkillDef { m_skill = t, m_icon = w.Spr("icon_" + t) }).ToList();
    // GetSkill creates each entry on first use, so GetSkillList holds only these nine until
    // another skill is asked for; with the stub's requirement of level + 1, Jump at 9 holding 5
    // needs 5 more for level 10.
    foreach ((SkillType t, float level, float acc) in new[] { (SkillType.WoodCutting, 22f, 11f), (SkillType.Run, 14f, 6f),
      (SkillType.Jump, 9f, 5f), (SkillType.Crafting, 8f, 2f), (SkillType.Pickaxes, 5f, 0f), (SkillType.Swim, 3f, 1f),
      (SkillType.Fishing, 2f, 0.5f), (SkillType.Sneak, 1f, 0f), (SkillType.Cooking, 0f, 0f) })
      (w.Skills.GetSkill(t).m_level, w.Skills.GetSkill(t).m_accumulator) = (level, acc);

    // Items, trophies and recipes.
    ObjectDB.instance = Add<ObjectDB>("objectdb");
    // ObjectDB.instance is set just above, before any Item call adds to it.
    foreach (string m in new[] { "match", "wood", "resin", "stone", "deerhide", "copper", "tin", "club", "axe_stone",
      "helmet_leather", "knife_copper", "bronze" })
      w.Item(m, "item_" + m);
    // The rod's attack projectile carries a FishingFloat, reached through the item's m_attack.
    w.Item("FishingRod", "item_fishingrod", ItemDrop.ItemData.ItemType.Tool).m_itemData.m_shared.m_attack =
      new Attack { m_attackProjectile = Add<FishingFloat>("float").gameObject };
    // Prefab names keep the capital ("TrophyBoar") while tokens are lower case
    // ("item_trophy_boar"); m_trophies below holds prefab names.
    foreach (string t in new[] { "Boar", "Deer", "Neck", "Skeleton", "Wolf", "Eikthyr", "Elder" })
      w.Item("Trophy" + t, "item_trophy_" + t.ToLower(), ItemDrop.ItemData.ItemType.Trophy);
    CraftingStation bench = Add<CraftingStation>("workbench"), forge = Add<CraftingStation>("forge");
    (bench.m_name, forge.m_name) = ("$piece_workbench", "$piece_forge");
    w.Recipe("item_club", bench, 1, true, ("item_wood", 6));
    w.Recipe("item_match", bench, 1, true, ("item_wood", 5), ("item_resin", 3));
    w.Recipe("item_fishingrod", bench, 1, true, ("item_wood", 4), ("item_deerhide", 1));
    w.Recipe("item_axe_stone", bench, 1, false, ("item_wood", 5), ("item_stone", 4));
    // Needs workbench level 2, above the level 1 the player knows.
    w.Recipe("item_helmet_leather", bench, 2, false, ("item_deerhide", 6));
    w.Recipe("item_knife_copper", forge, 1, false, ("item_wood", 2), ("item_copper", 2));
    w.Recipe("item_bronze", forge, 1, false, ("item_copper", 2), ("item_tin", 1));
    w.Player.m_knownMaterial.UnionWith(["$item_wood", "$item_resin", "$item_deerhide", "$item_match"]);
    w.Player.m_knownStations["$piece_workbench"] = 1;
    // Each stack shares the prefab's SharedData, so its m_name matches and
    // CountItems("$item_wood") gives 12.
    w.Player.m_inventory.m_inventory.AddRange(new[] { ("wood", 12), ("resin", 1), ("match", 1), ("deerhide", 3) }
      .Select(i => new ItemDrop.ItemData { m_shared = w._items["item_" + i.Item1].m_itemData.m_shared, m_stack = i.Item2 }));
    w.Player.m_trophies.UnionWith(["TrophyBoar", "TrophyDeer", "TrophyEikthyr"]);
    // Stored already localized, "Meadows" or "Prairies", so this must follow SetLanguage.
    foreach (Heightmap.Biome b in new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest })
      w.Player.m_knownBiome.Add(Localization.instance.Localize(BiomeSector.GetBiomeName(b)));

    // Bosses: the five main ones and one other; the first is defeated.
    ZNetScene.instance = Add<ZNetScene>("znetscene");
    // Both singletons must exist before Boss and the global key below.
    ZoneSystem.instance = Add<ZoneSystem>("zonesystem");
    w.Boss("defeated_eikthyr", "eikthyr", w._items["item_trophy_eikthyr"]);
    w.Boss("defeated_elder", "elder", w._items["item_trophy_elder"]);
    foreach (string b in new[] { "bonemass", "moder", "yagluth" }) w.Boss("defeated_" + b, b);
    w.Boss("defeated_queen", "queen");
    // Only Eikthyr counts as defeated: this is the key its Boss call set.
    ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");

    // The game's windows and controls.
    w.Menu = Menu.instance = Add<Menu>("menu");
    // GameCamera is kept only as a live behaviour, whose Update locks and hides the cursor every
    // frame.
    Add<GameCamera>("camera");
    w.Controller = Add<PlayerController>("controller");
    w.Chat = Chat.instance = Add<Chat>("chat");
    Console.instance = Add<Console>("console");
    TextInput.instance = Add<TextInput>("textinput");
    InventoryGui.instance = Add<InventoryGui>("inventorygui");
    w.Store = StoreGui.instance = Add<StoreGui>("store");
    return w;
  }

  /// <summary>Loads the plugin as the loader does: added to a GameObject, which runs its Awake.</summary>
  public ValGazettePlugin Load() => Plugin = new GameObject("BepInEx_Manager").AddComponent<ValGazettePlugin>();
}
