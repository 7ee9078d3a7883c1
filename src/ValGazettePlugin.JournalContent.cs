/*
 * Builds the journal's content as a flat list of rows that DrawJournal lays out. Page 1 gives the
 * next boss and its summoning needs, bosses defeated, biome and map exploration, trophies and
 * locked recipes, then, after a 'C' row, the skills column. Page 2 shows trophy icon grids grouped
 * by biome. RefreshJournal clears and refills _rows on every call, while the boss list and trophy
 * groups found in the game's prefabs are computed once and cached. SetJournal and SetPage change
 * state, reset the refresh timer and play the book sound. LoadWav reads an optional sound file
 * into an AudioClip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using static Skills;

namespace ValGazette;

public partial class ValGazettePlugin
{
  // 16-bit PCM WAV file -> AudioClip, read by hand.
    private static AudioClip LoadWav(string path)
    {
      if (!File.Exists(path)) return null;
      byte[] d = File.ReadAllBytes(path);
      // The header is read at the fixed offsets of the canonical 44-byte layout, and only PCM
      // format code 1 at 16 bits per sample is accepted. Anything else yields null, and
      // PlayBookSound then falls back to the game's effects.
      if (d.Length < 44 || BitConverter.ToInt16(d, 20) != 1 || BitConverter.ToInt16(d, 34) != 16) return null;
      int ch = BitConverter.ToInt16(d, 22), rate = BitConverter.ToInt32(d, 24);
      // Walks the RIFF chunks from byte 12. Each step skips an 8-byte id and size header plus the
      // chunk size, padded to even by (size & 1): a chunk of size 25 advances 8 + 25 + 1 = 34
      // bytes.
      for (int i = 12; i + 8 <= d.Length; i += 8 + BitConverter.ToInt32(d, i + 4) + (BitConverter.ToInt32(d, i + 4) & 1))
      {
        if (d[i] != 'd' || d[i + 1] != 'a' || d[i + 2] != 't' || d[i + 3] != 'a') continue;
        // Sample count is the declared data size, capped by the bytes actually present, in 16-bit
        // units: 1000 bytes declared but only 600 present gives 300 samples.
        int n = Math.Min(BitConverter.ToInt32(d, i + 4), d.Length - i - 8) / 2;
        float[] s = new float[n];
        // Samples stay interleaved as stored and are scaled to -1..1, then multiplied by 1.4.
        for (int k = 0; k < n; k++) s[k] = BitConverter.ToInt16(d, i + 8 + 2 * k) / 32768f * 1.4f;
        // The length is given in frames per channel, so 300 stereo samples make a 150-frame clip.
        AudioClip c = AudioClip.Create(Path.GetFileNameWithoutExtension(path), n / ch, ch, rate, false);
        // SetData is called through reflection on its (float[], int) overload; 0 is the frame
        // offset where the samples are written.
        typeof(AudioClip).GetMethod("SetData", [typeof(float[]), typeof(int)]).Invoke(c, [s, 0]);
        return c;
      }
      return null;
    }

    private void SetJournal(bool open)
    {
      // Asking for the current state does nothing, so the sound is not replayed.
      if (_journalVisible == open) return;
      _journalVisible = open;
      _nextJournalRefresh = 0f;
      // PlayBookSound(false) on closing selects the close clip.
      if (open) _page = 0;   // each opening restarts on page 1
      PlayBookSound(open);
    }

    // --------------- journal: content ---------------

    // Paging (page 1 = progress, page 2 = trophies), with the page sound.
    private void SetPage(int page)
    {
      // Clamping turns Left on page 1 or Right on the last page into the current page, which
      // returns with no sound.
      page = Mathf.Clamp(page, 0, PageCount - 1);
      if (page == _page) return;
      _page = page;
      _nextJournalRefresh = 0f;   // rebuild the new page right away
      PlayBookSound(true);
    }

    /// <summary>
    /// PageCount bounds SetPage and the arrows in DrawJournal, IconsPerRow cuts trophy groups into
    /// rows, and MaxLockedRecipes caps the recipe hints.
    /// </summary>
    private const int PageCount = 2;
    private const int IconsPerRow = 9;
    private const int MaxLockedRecipes = 3;

    private int _page = 0;                  // 0 = page 1, 1 = page 2
    private float _page1H;                  // height of page 1, kept by page 2
    private Rect _prevArrow, _nextArrow;    // clickable areas of the page arrows

    // All trophy items, grouped by biome.
    private List<(Heightmap.Biome, List<(string, Sprite, string)>)> _trophyGroups;

    // Biome order of the journal, and the biome of each trophy prefab; unlisted trophies go to a last group.
    private static readonly Heightmap.Biome[] BiomeOrder =
    [
      Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
      Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands,
    ];
    /// <summary>
    /// Each string is a space-separated list of prefab names that BuildTrophyGroups splits and
    /// matches exactly. A name appearing in two lists goes to the first of them.
    /// </summary>
    private static readonly (Heightmap.Biome, string)[] TrophyBiomes =
    [
      (Heightmap.Biome.Meadows, "TrophyBoar TrophyDeer"),
      (Heightmap.Biome.BlackForest, "TrophyNeck TrophyGreydwarfBrute TrophyGreydwarfShaman"),
      (Heightmap.Biome.Swamp, "TrophySkeleton TrophySkeletonPoison"),
      (Heightmap.Biome.Mountain, "TrophyWolf TrophyFenring"),
      (Heightmap.Biome.Plains, "TrophyLox TrophyGoblin TrophyGoblinShaman"),
      (Heightmap.Biome.Mistlands, "TrophyHare TrophySeeker TrophySeekerBrood"),
      (Heightmap.Biome.AshLands, "TrophyBonemass TrophyDraugr TrophyDraugrElite TrophySurtling"),
    ];

    // Book sounds (optional .wav files next to the plugin).
    private AudioSource _sfx;
    /// <summary>
    /// Null when the file is missing or not 16-bit PCM.
    /// </summary>
    private AudioClip _openClip, _closeClip;

    // Main bosses in order, by defeat key, and the item and count that summon each.
    private static readonly string[] MainBossKeys = ["defeated_eikthyr", "defeated_elder", "defeated_bonemass",
                                                     "defeated_moder", "defeated_yagluth"];
    /// <summary>
    /// Items are matched to ObjectDB by their shared name token, not by prefab name.
    /// </summary>
    private static readonly Dictionary<string, (string item, int cost)> Altars = new()
    {
      ["defeated_eikthyr"] = ("$item_trophy_wishbone", 1),
      ["defeated_elder"]   = ("$item_match", 2),
      ["defeated_bonemass"] = ("$item_fenris_hair", 2),
      ["defeated_moder"]   = ("$item_coins", 3),
      ["defeated_yagluth"] = ("$item_ashes", 10),
    };

    /// <summary>
    /// Index in MainBossKeys, or 99 for any other key. 99 is the "not a main boss" mark tested
    /// throughout RefreshJournal, and it also sorts those bosses last.
    /// </summary>
    private static int MainRank(string key)
    {
      int i = Array.IndexOf(MainBossKeys, key);
      return i >= 0 ? i : 99;
    }

    // Bosses found in the prefabs: name, defeat key, icon of their trophy.
    private List<(string, string, Sprite)> _bosses;

    /// <summary>
    /// Falls back to English while Localization.instance is null.
    /// </summary>
    private static bool IsFr => Localization.instance != null && Localization.instance.GetSelectedLanguage() == "French";

    private static string T(string fr, string en) => IsFr ? fr : en;

    private static string Loc(string s) => Localization.instance.Localize(s);

    /// <summary>
    /// The lookup uses the biome's localized name, so the name token is localized first.
    /// </summary>
    private static bool BiomeKnown(Player player, Heightmap.Biome b)
      => player.m_knownBiome.Contains(Loc(BiomeSector.GetBiomeName(b)));

    private void RefreshTrophies(Player player)
    {
      // Groups are built once; ownership is read again from the player on every refresh.
      _trophyGroups ??= BuildTrophyGroups();
      List<string> got = player.GetTrophies();
      HashSet<string> gotSet = new(got);
      // Empty biome groups are left out of both the total and the page.
      List<(Heightmap.Biome, List<(string, Sprite, string)>)> groups = _trophyGroups.Where(g => g.Item2.Count > 0).ToList();
      _rows.Clear();
      _iconRows.Clear();
      Row('T', T($"Trophées {got.Count} / {groups.Sum(g => g.Item2.Count)}",
                 $"Trophies {got.Count} / {groups.Sum(g => g.Item2.Count)}"));

      for (int i = 0; i < groups.Count; i++)
      {
        // Puts the column break before the middle group, with the extra group going left: for 7 or
        // 8 groups the break comes before index 4.
        if (i == (groups.Count + 1) / 2) Row('C');
        // The None group is titled Other, and a biome the player has not discovered shows ???
        // instead of its name.
        Row('H', groups[i].Item1 == Heightmap.Biome.None ? T("Autres", "Other")
                 : BiomeKnown(player, groups[i].Item1) ? Loc(BiomeSector.GetBiomeName(groups[i].Item1)) : "???");
        for (int start = 0; start < groups[i].Item2.Count; start += IconsPerRow)
        {
          // Each cell holds sprite, label and whether the player owns that prefab; a group of 11
          // trophies gives rows of 9 and 2.
          _iconRows.Add(groups[i].Item2.Skip(start).Take(IconsPerRow)
            .Select(t => (t.Item2, t.Item3, gotSet.Contains(t.Item1))).ToArray());
          // The row's pct field carries the index into _iconRows, which DrawJournal reads back as
          // (int)pct.
          Row('R', "", _iconRows.Count - 1);
        }
      }
    }

    // One group per biome of BiomeOrder, then "None" for the trophies of no listed biome.
    private List<(Heightmap.Biome, List<(string name, Sprite icon, string label)>)> BuildTrophyGroups()
    {
      // Keeps ObjectDB items of type Trophy. For a trophy in no TrophyBiomes list, FirstOrDefault
      // yields the default tuple, whose biome has value 0.
      List<(string name, Sprite icon, string label, Heightmap.Biome biome)> items = ObjectDB.instance.m_items
        .Select(g => g.GetComponent<ItemDrop>())
        .Where(i => i && i.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
        .Select(i => (
          name: i.name,
          icon: i.m_itemData.GetIcon(),
          label: Loc(i.m_itemData.m_shared.m_name),
          biome: TrophyBiomes.FirstOrDefault(t => t.Item2.Split(' ').Contains(i.name)).Item1)).ToList();
      // Groups follow BiomeOrder and then None; empty groups are kept here and filtered by
      // RefreshTrophies.
      return BiomeOrder.Append(Heightmap.Biome.None).Select(b =>
        (b, items.Where(t => t.biome == b)
          .Select(t => (t.name, t.icon, t.label)).ToList())).ToList();
    }

    // Page 1: next boss, bosses, exploration, trophies, recipes, then the skills in the right column.
    private void RefreshJournal(Player player)
    {
      // Page 2 has its own builder; everything below fills page 1.
      if (_page == 1) { RefreshTrophies(player); return; }
      // Cached on first use: one entry per defeat key among boss prefabs. Each entry is named
      // after the first prefab, with rich-text tags stripped, and has the icon of the first trophy
      // any of them drops, or null. The stable OrderBy puts main bosses first in MainBossKeys
      // order, with the rest keeping prefab order.
      _bosses ??= ZNetScene.instance.m_prefabs
        .Select(g => g.GetComponent<Character>())
        .Where(c => c && c.m_boss && !string.IsNullOrEmpty(c.m_defeatSetGlobalKey))
        .GroupBy(c => c.m_defeatSetGlobalKey)            // one entry per defeat key
        .Select(g => (
          Regex.Replace(Loc(g.First().m_name), "<[^>]*>", ""),
          g.Key,
          g.Select(c => c.GetComponent<CharacterDrop>())
            .Where(d => d).SelectMany(d => d.m_drops)
            .Select(d => d.m_prefab && d.m_prefab.TryGetComponent(out ItemDrop i) ? i : null)
            .FirstOrDefault(i => i && i.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
            ?.m_itemData.GetIcon()))   // icon of the trophy the boss drops
        .OrderBy(b => MainRank(b.Key)).ToList();

      _rows.Clear();
      Row('T', T("Le Val'Gazette", "The Val'Gazette"));
      // Next main boss not yet defeated, and what its summoning needs.
      Row('H', T("Prochaine étape", "Next step"));
      // Cast to a nullable tuple so FirstOrDefault returns null once every main boss's global key
      // is set.
      var nextBoss = _bosses.Where(b => MainRank(b.Item2) < 99).Cast<(string, string, Sprite)?>()
        .FirstOrDefault(b => !ZoneSystem.instance.GetGlobalKey(b.Value.Item2));
      if (nextBoss == null) Row('L', T("Tous les boss sont vaincus.", "All bosses are defeated."));
      else
      {
        Row('L', T("Prochain boss : ", "Next boss: ") + nextBoss.Value.Item1);
        // The summon line appears only if the altar item exists in ObjectDB. Its pct is 1 when the
        // player carries enough, which DrawJournal shows in green, and otherwise red.
        if (Altars.TryGetValue(nextBoss.Value.Item2, out var alt)
            && ObjectDB.instance.m_items.Select(g => g.GetComponent<ItemDrop>())
                 .FirstOrDefault(i => i && i.m_itemData.m_shared.m_name == alt.item) is { } ing)
        {
          var inv = player.GetInventory();
          int have = inv.CountItems(ing.m_itemData.m_shared.m_name);
          // Text after the tab is the part DrawJournal colors by have versus need.
          Row('V', T($"Invocation : {Loc(ing.m_itemData.m_shared.m_name)} x{alt.cost}\t(tu en as {have})",
                     $"Summon: {Loc(ing.m_itemData.m_shared.m_name)} x{alt.cost}\t(you have {have})"),
            have >= alt.cost ? 1f : 0f, ing.m_itemData.GetIcon());
          // If the summoning item has a recipe, its ingredients follow as rows whose leading
          // spaces DrawJournal turns into a 16 * s indent.
          Recipe r = ObjectDB.instance.GetRecipe(ing.m_itemData);
          if (r) foreach (Piece.Requirement q in r.m_resources)
              Row('L', $"    {Loc(q.m_resItem.m_itemData.m_shared.m_name)} : {inv.CountItems(q.m_resItem.m_itemData.m_shared.m_name)} / {q.m_amount}", 0f, q.m_resItem.m_itemData.GetIcon());
        }
      }
      Row('S');

      // Other bosses are those with non-main keys. Names starting with '[' and names already used
      // by a main boss are skipped, and only one entry is kept per name.
      var others = _bosses.Where(b => MainRank(b.Item2) == 99 && !b.Item1.StartsWith("[")
        && !_bosses.Any(m => MainRank(m.Item2) < 99 && m.Item1 == b.Item1)).GroupBy(b => b.Item1).Select(g => g.First()).ToList();
      // Counts main and other bosses whose defeat key is set, so the heading reads, for example,
      // "Boss 3 / 7".
      int vanquished = _bosses.Where(b => MainRank(b.Item2) < 99).Concat(others).Count(b => ZoneSystem.instance.GetGlobalKey(b.Item2));
      Row('H', $"Boss  {vanquished} / {_bosses.Count(b => MainRank(b.Item2) < 99) + others.Count}");
      foreach ((string name, string key, Sprite icon) in _bosses.Where(b => MainRank(b.Item2) < 99))
        Row('G', name, ZoneSystem.instance.GetGlobalKey(key) ? 1f : 0f, icon);
      if (others.Count > 0) { Row('S'); Row('H', T("Autres boss", "Other bosses")); }
      foreach ((string name, string key, Sprite icon) in others)
        Row('G', name, ZoneSystem.instance.GetGlobalKey(key) ? 1f : 0f, icon);

      // Exploration.
      Row('S');
      Row('H', "Exploration");
      // Keeps only single-bit enum values (b & (b - 1) == 0), so combined flags are not counted.
      // Biomes missing from BiomeOrder get index -1 and sort first.
      var biomes = Enum.GetValues(typeof(Heightmap.Biome)).Cast<Heightmap.Biome>()
        .Where(b => b != Heightmap.Biome.None && (b & (b - 1)) == 0).OrderBy(b => Array.IndexOf(BiomeOrder, b)).ToList();
      int found = biomes.Count(b => BiomeKnown(player, b));
      Row('B', T($"Biomes découverts : {found} / {biomes.Count}", $"Biomes discovered: {found} / {biomes.Count}"),
               (float)found / biomes.Count);
      // Three names per 'W' row, separated by tabs for DrawJournal.
      for (int start = 0; start < biomes.Count; start += 3)
        Row('W', string.Join("\t", biomes.Skip(start).Take(3)
          .Select(b => BiomeKnown(player, b) ? Loc(BiomeSector.GetBiomeName(b)) : "???")));
      // Share of explored map pixels within the circle of squared radius r2.
      Minimap map = Minimap.instance;
      int sz = map.m_textureSize;
      // 1e8 is the squared radius, so the circle has a radius of 10 000 world units.
      float r2 = 1e8f;
      int inside = 0, explored = 0;
      // Scans every pixel of the map texture on each refresh. dx and dy are world offsets from the
      // texture center, using m_pixelSize world units per pixel.
      for (int y = 0; y < sz; y++) for (int x = 0; x < sz; x++)
          {
            float dx = (x - sz / 2) * map.m_pixelSize, dy = (y - sz / 2) * map.m_pixelSize;
            if (dx * dx + dy * dy > r2) continue;
            inside++;
            // m_explored is stored row by row, at index y * sz + x.
            if (map.m_explored[y * sz + x]) explored++;
          }
      // With no pixel inside the circle the share is 0 rather than a division by zero.
      float pct = inside == 0 ? 0f : 100f * explored / inside;
      Row('B', T("Carte explorée : " + Fr(pct, "0.00") + " %", "Map explored: " + Fr(pct, "0.00") + "%"), pct / 100f);

      // Collected trophies.
      int trophies = ObjectDB.instance.m_items.Count(g =>
        g.GetComponent<ItemDrop>() is { } i && i.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy);
      int owned = player.GetTrophies().Count;
      // An empty trophy list gives a bar at 0 instead of dividing by zero.
      Row('B', T($"Trophées : {owned} / {trophies}", $"Trophies: {owned} / {trophies}"), trophies == 0 ? 0f : owned / (float)trophies);

      // Recipes: the locked ones closest to being unlocked, fewest missing resources first.
      var all = ObjectDB.instance.m_recipes
        .Where(r => r.m_enabled && r.m_item && (r.m_item.m_itemData.m_shared.m_dlc.Length == 0
          || DLCMan.instance.IsDLCInstalled(r.m_item.m_itemData.m_shared.m_dlc)))
        .GroupBy(r => r.m_item.m_itemData.m_shared.m_name).ToList();
      // Recipes are grouped by the name of the item they make, skipping items whose DLC is not
      // installed. For each unknown item, its recipe with the fewest missing entries counts, and
      // items with nothing missing are skipped. The rest sort by missing count, with ties in
      // ObjectDB order, and are cut to MaxLockedRecipes.
      var closest = (from g in all
                     where !player.IsRecipeKnown(g.Key)
                     let best = g.Select(r => (r, miss: MissingFor(player, r))).OrderBy(m => m.miss.Count).First()
                     where best.miss.Count > 0
                     orderby best.miss.Count
                     select (best.r, best.miss)).Take(MaxLockedRecipes).ToList();
      Row('S');
      Row('H', T("Recettes", "Recipes"));
      // Known recipes are counted per item name, not per recipe.
      int known = all.Count(g => player.IsRecipeKnown(g.Key));
      Row('B', T($"Connues : {known} / {all.Count}", $"Known: {known} / {all.Count}"),
               all.Count == 0 ? 0f : known / (float)all.Count);
      // Shows the first missing name plus a count of the rest: three missing entries give "X +2".
      foreach ((Recipe r, List<string> miss) in closest)
        Row('G', Loc(r.m_item.m_itemData.m_shared.m_name) + " — " + T("manque", "missing") + " : "
                 + Loc(miss[0]) + (miss.Count > 1 ? $" +{miss.Count - 1}" : ""));

      // Blank line, then the skills in the right column.
      Row('L');
      // The 'C' row moves DrawJournal's cursor to the top of the right column.
      Row('C');
      Row('H', T("Compétences", "Skills"));
      Row('E', T("(−x) = perte si tu meurs maintenant", "(−x) = loss if you die now"));
      Skills sk = player.GetSkills();
      List<Skills.Skill> list = sk.GetSkillList();
      list.RemoveAll(k => k.m_level < 1 && k.m_accumulator <= 0f);
      list.Sort((a, b) => b.m_level.CompareTo(a.m_level));
      // Loss at death: the whole level when the world resets skills, otherwise the game's death factor.
      bool fullReset = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathSkillsReset);
      // Without the reset key, the loss is the level times the product of the death factor and the
      // world's reduction rate: a product of 0.05 at level 40 shows (−2.0).
      float factor = fullReset ? 1f : sk.m_DeathLowerFactor * Game.m_skillReductionRate;
      foreach (Skills.Skill k in list)
      {
        int level = (int)k.m_level;
        float loss = k.m_level * factor;
        // Without a hard death and no world reset the tag reads "(protected)"; a loss under 0.05,
        // which rounds to 0.0, shows no tag.
        string tag = !fullReset && !player.HardDeath() ? T("(protégé)", "(protected)")
                   : Mathf.Round(loss * 10) == 0 ? "" : "(−" + Fr(loss, "0.0") + ")";
        // Two tabs split the line into name and level, next tier, and tag, as DrawJournal's 'K'
        // case expects. The tier is the next multiple of 10: level 37 → 40, level 40 → 50.
        Row('K', $"{SkillName(k.m_info.m_skill)} {level}\t"
                 + (level < 100 ? T("palier ", "tier ") + ((level / 10 + 1) * 10) : "max") + "\t" + tag,
             level >= 100 ? 1f : (level % 10 + k.GetLevelPercentage()) / 10f, k.m_info.m_icon);
        // Null for skills with no described effect, which then get no 'E' row.
        string eff = Effect(sk, k.m_info.m_skill, player);
        if (eff != null) Row('E', "– " + eff);
      }

    }

    // Decimal comma in French, point otherwise.
    private static string Fr(float v, string fmt) => v.ToString(fmt,
      IsFr ? CultureInfo.GetCultureInfo("fr-FR") : CultureInfo.InvariantCulture);

    // What still blocks a recipe: unknown materials, then the crafting station level.
    private static List<string> MissingFor(Player player, Recipe r)
    {
      // Resources marked for upgrades count only while the player is at a crafting station.
      bool atStation = player.GetCurrentCraftingStation() != null;
      var need = r.m_resources.Where(q => q.m_resItem && q.m_amount > 0
        && (atStation || !q.m_upgraderResource)).Select(q => q.m_resItem.m_itemData.m_shared.m_name).ToList();
      var miss = need.Where(n => !player.IsMaterialKnown(n)).ToList();
      // For a recipe that needs only one ingredient, knowing any of them clears the material list.
      if (r.m_requireOnlyOneIngredient && miss.Count < need.Count) miss.Clear();   // one of them is enough
      // The station name and level are added as a localizable string when the player does not know
      // that station level; the level shown is at least 1.
      if (r.m_craftingStation && !player.KnowStationLevel(r.m_craftingStation.m_name, r.m_minStationLevel))
        miss.Add(r.m_craftingStation.m_name + " $msg_level " + Mathf.Max(1, r.m_minStationLevel));
      return miss;
    }

    // Effect of a skill at its current level, from the game's own values.
    private static string Effect(Skills sk, SkillType type, Player player)
    {
      // f is the skill factor, used below both as the Lerp weight between the game's low- and
      // high-skill values and as a direct multiplier.
      float f = sk.GetSkillFactor(type);
      switch (type)
      {
        case SkillType.WoodCutting: case SkillType.Pickaxes:
          // The random range is shown as a percentage of the tool's damage: lo 0.6 and hi 0.8 read
          // "60-80".
          sk.GetRandomSkillRange(out float lo, out float hi, type);
          return T((type == SkillType.WoodCutting ? "Coupe" : "Minage") + " : dégâts à " + Fr(lo * 100, "0") + "-" + Fr(hi * 100, "0") + " % de l'outil",
                   (type == SkillType.WoodCutting ? "Woodcutting" : "Mining") + ": damage at " + Fr(lo * 100, "0") + "-" + Fr(hi * 100, "0") + "% of the tool");
        case SkillType.Fishing:
          // Takes the first item whose attack projectile carries a FishingFloat; with none, or
          // without ObjectDB, no line is shown.
          FishingFloat fl = ObjectDB.instance?.m_items
            .Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack?.m_attackProjectile?.GetComponent<FishingFloat>())
            .FirstOrDefault(x => x);
          if (!fl) return null;
          return T("Pêche : −" + Fr((1 - fl.m_pullStaminaUseMaxSkillMultiplier) * 100 * f, "0.#") + " % d'endurance, ligne ×"
                   + Fr(Mathf.Lerp(fl.m_pullLineSpeed, fl.m_pullLineSpeedMaxSkill, f), "0.##"),
                   "Fishing: −" + Fr((1 - fl.m_pullStaminaUseMaxSkillMultiplier) * 100 * f, "0.#") + "% stamina, line ×"
                   + Fr(Mathf.Lerp(fl.m_pullLineSpeed, fl.m_pullLineSpeedMaxSkill, f), "0.##"));
        case SkillType.Cooking:
          if (!InventoryGui.instance) return null;
          return T($"Cuisine : {Fr(InventoryGui.instance.m_craftBonusChance * 100 * f, "0.#")} % de chance de +{InventoryGui.instance.m_craftBonusAmount}",
                   $"Cooking: {Fr(InventoryGui.instance.m_craftBonusChance * 100 * f, "0.#")}% chance of +{InventoryGui.instance.m_craftBonusAmount}");
        case SkillType.Crafting:
          if (!InventoryGui.instance) return null;
          return T("Artisanat : −" + Fr(InventoryGui.instance.m_craftDurationSkillMaxDecrease * 100 * f, "0.#")
                   + " % de durée, " + Fr(InventoryGui.instance.m_craftBonusChance * 100 * f, "0.#") + " % de bonus",
                   "Crafting: −" + Fr(InventoryGui.instance.m_craftDurationSkillMaxDecrease * 100 * f, "0.#")
                   + "% time, " + Fr(InventoryGui.instance.m_craftBonusChance * 100 * f, "0.#") + "% bonus");
        case SkillType.Swim:
          return T("Nage : " + Fr(Mathf.Lerp(player.m_swimStaminaDrainMinSkill,
                                             player.m_swimStaminaDrainMaxSkill, f) * Game.m_moveStaminaRate, "0.##") + " d'endurance/s",
                   "Swim: " + Fr(Mathf.Lerp(player.m_swimStaminaDrainMinSkill,
                                             player.m_swimStaminaDrainMaxSkill, f) * Game.m_moveStaminaRate, "0.##") + " stamina/s");
        case SkillType.Jump:
          return T("Saut : +" + Fr(40 * f, "0.#") + " % de force", "Jump: +" + Fr(40 * f, "0.#") + "% force");
        // Fixed coefficients scaled by f: at f = 0.5 running shows −25% stamina and +12.5% speed.
        case SkillType.Run:
          return T("Course : −" + Fr(50 * f, "0.#") + " % d'endurance, +" + Fr(25 * f, "0.#") + " % de vitesse",
                   "Run: −" + Fr(50 * f, "0.#") + "% stamina, +" + Fr(25 * f, "0.#") + "% speed");
        case SkillType.Sneak:
          // Sneak uses the square root of f, so f = 0.25 already gives 75 × 0.5 = 37.5%.
          return T("Discrétion : −" + Fr(75 * Mathf.Sqrt(f), "0.#") + " % d'endurance accroupi",
                   "Sneak: −" + Fr(75 * Mathf.Sqrt(f), "0.#") + "% stamina while crouched");
        case SkillType.Ride:
          return T("Équitation : −" + Fr(50 * f, "0.#") + " % d'endurance, +" + Fr(25 * f, "0.#") + " % de vitesse",
                   "Riding: −" + Fr(50 * f, "0.#") + "% stamina, +" + Fr(25 * f, "0.#") + "% speed");
      }
      // Skill types not handled above have no effect line.
      return null;
    }

    // --------------- core ---------------

    // While typing in chat, console or a text field, the keys belong to the text.
    private static bool TypingInChat()
      => (Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible();

    private static string SkillName(SkillType type)
    {
      // Localized names are cached per skill type; the token is the enum name in lower case, so
      // Run looks up $skill_run.
      if (!Names.TryGetValue(type, out string name))
        Names[type] = name = Localization.instance.Localize("$skill_" + type.ToString().ToLower());
      return name;
    }

    // --------------- list + popups ---------------

    private static string Line(string name, Skills.Skill skill)
      => $"{name} {(int)skill.m_level} - {(int)(skill.GetLevelPercentage() * 100)} %";
}
