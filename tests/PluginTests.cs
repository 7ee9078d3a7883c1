/*
 * Tests the plugin against a simulated game world with xUnit. One static world is built and loaded
 * once, and each test advances it frame by frame through Engine.Frame, pressing keys or clicking,
 * then checks the recorded draws and played sounds. The constructor resets the shared world, the
 * settings and the two toggles before each test. Parallel runs are turned off at assembly level
 * because every test changes that one world. Private plugin fields are read and written by
 * reflection, both to check loaded assets and to clear caches so that a changed fallback is picked
 * up again.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using UnityEngine;
using ValGazette;
using Xunit;
using static Skills;
using static System.FormattableString;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The plugin is loaded once per run, as the loader would, into the example's world, with
/// journal.png and the two book sounds lying next to its dll. Each test starts from that state.
/// </summary>
public class PluginTests
{
  /// <summary>
  /// Built once in the static initializer and shared by every test, so each test must leave it as
  /// it found it or restore it in a finally block.
  /// </summary>
  private static readonly World W = Load();
  /// <summary>
  /// Holds the Run skill object itself, so Line(Run) always reflects its current level and
  /// progress.
  /// </summary>
  private static readonly Skills.Skill Run = W.Skills.GetSkill(SkillType.Run);

  private static World Load()
  {
    // The sound and image files must exist beside the plugin assembly before World.Load runs,
    // because the test checks they were loaded at load time.
    string dir = Path.GetDirectoryName(typeof(ValGazettePlugin).Assembly.Location);
    byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
                  0, 0, 6, 0, 0, 0, 4, 0, 8, 6, 0, 0, 0];
    File.WriteAllBytes(Path.Combine(dir, "journal.png"), png);
    // A mono clip for opening and a stereo clip for closing, so both channel layouts go through
    // the loader.
    File.WriteAllBytes(Path.Combine(dir, "livre_ouvre.wav"), Wav(1, 1, 16, [100, -100]));
    File.WriteAllBytes(Path.Combine(dir, "livre_ferme.wav"), Wav(1, 2, 16, [1, 2, 3, 4]));
    // Files are written first, then the world is built and loaded, so the plugin finds them when
    // it starts.
    World w = World.Build(false);
    w.Load();
    return w;
  }

  public PluginTests()
  {
    // Every test starts in English, with chat and menu unfocused, so the key presses below are not
    // swallowed.
    World.SetLanguage(false);
    (W.Chat.m_hasFocus, W.Menu.m_visible) = (false, false);
    // Settings are reset before the key frames because J and K are themselves settings, and the
    // toggles must use their default keys.
    foreach (ConfigEntryBase e in W.Plugin.Config.Entries) e.BoxedValue = e.DefaultValue;
    // J and K toggle, so the journal is closed only if it is open, and the list is opened only if
    // it is closed; the default state has the list shown.
    if ((bool)Get("_journalVisible")) Frame(KeyCode.J);
    if (!(bool)Get("_listVisible")) Frame(KeyCode.K);
    Input.mousePosition = default;
    // Two long frames let any bar or journal left over from the previous test expire, so
    // Engine.Draws and Engine.Played start empty.
    Clear();
  }

  /// <summary>
  /// Builds a minimal RIFF/WAVE file at 8000 Hz. The byte rate is 8000 × channels × bits / 8 and
  /// the block align is channels × bits / 8; for mono 16-bit these are 16000 and 2. The sample
  /// bytes are always written as shorts.
  /// </summary>
  private static byte[] Wav(short format, short channels, short bits, short[] samples, int? dataSize = null)
  {
    MemoryStream ms = new();
    BinaryWriter w = new(ms);
    w.Write("RIFF"u8);
    // The RIFF size is left at zero, so the tests show the loader does not depend on it.
    w.Write(0);
    w.Write("WAVEfmt "u8);
    w.Write(16);
    w.Write(format);
    w.Write(channels);
    w.Write(8000);
    w.Write(8000 * channels * bits / 8);
    w.Write((short)(channels * bits / 8));
    w.Write(bits);
    w.Write("data"u8);
    // By default the data size is two bytes per sample, e.g. 4 for two samples. Passing dataSize
    // larger than the bytes written gives a truncated data chunk.
    w.Write(dataSize ?? samples.Length * 2);
    foreach (short s in samples) w.Write(s);
    return ms.ToArray();
  }

  /// <summary>
  /// Searches instance and static non-public fields, so one helper serves both. For a static field,
  /// the W.Plugin argument of GetValue and SetValue is ignored.
  /// </summary>
  private static FieldInfo Field(string name)
    => typeof(ValGazettePlugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
  private static object Get(string name) => Field(name).GetValue(W.Plugin);
  private static void Set(string name, object value) => Field(name).SetValue(W.Plugin, value);
  private static ConfigEntryBase Entry(string key) => W.Plugin.Config.Entries.Single(e => e.Key == key);
  /// <summary>
  /// Parses the enum name into the entry's own enum type, taken from its default value, so callers
  /// can pass plain strings.
  /// </summary>
  private static void Choose(string key, string value) => Entry(key).BoxedValue = Enum.Parse(Entry(key).DefaultValue.GetType(), value);

  /// <summary>
  /// A frame of 0.1 s with the given keys pressed; the returned list is that frame's draws.
  /// </summary>
  private static List<Draw> Frame(params KeyCode[] keys)
  {
    Engine.Frame(0.1f, keys);
    return Engine.Draws;
  }

  /// <summary>A frame in which the local player gains in a skill.</summary>
  private static void Gain(SkillType type, float factor) => Engine.Frame(0.1f, game: () => W.Skills.RaiseSkill(type, factor));

  /// <summary>Long frames: every bar expires and fades out, and so does a closed journal.</summary>
  private static void Clear()
  {
    Engine.Frame(30f);
    Engine.Frame(30f);
  }

  /// <summary>The texts drawn in the last frame, without their black shadows.</summary>
  private static List<string> Texts
    => Engine.Draws.Where(d => d.Text != null && d.Color is not { r: 0, g: 0, b: 0 }).Select(d => d.Text).ToList();
  /// <summary>
  /// Takes the last draw with that text, so when a text is drawn more than once the later draw's
  /// rectangle and colour are the ones checked.
  /// </summary>
  private static Draw Label(string text) => Engine.Draws.Last(d => d.Text == text);
  /// <summary>
  /// The text a bar is expected to show: localized name, whole level and truncated percentage. For
  /// example, level 12.7 at 45.6 % gives "Run 12 - 45 %".
  /// </summary>
  private static string Line(Skills.Skill s) => Localization.instance.Localize("$skill_" + s.m_info.m_skill.ToString().ToLower())
    + $" {(int)s.m_level} - {(int)(s.GetLevelPercentage() * 100)} %";

  /// <summary>
  /// Redirects Console output while act runs and restores it in finally, even if act throws, so log
  /// lines can be counted.
  /// </summary>
  private static string Captured(Action act)
  {
    TextWriter out0 = System.Console.Out;
    StringWriter sw = new();
    System.Console.SetOut(sw);
    try { act(); }
    finally { System.Console.SetOut(out0); }
    return sw.ToString();
  }

  // ---- 1. Load

  [Fact]
  public void Load_binds_the_settings_in_order_loads_the_files_and_applies_the_patches()
  {
    List<ConfigEntryBase> entries = W.Plugin.Config.Entries;
    Assert.Equal(["Barres de gain", "Liste des compétences", "Durée de la fenêtre", "Coin de la liste",
      "Nombre de compétences listées", "Touche de la liste", "Échelle du texte", "Position horizontale de la barre",
      "Position verticale de la barre", "Longueur de la barre", "Hauteur de la barre", "Position de la barre",
      "Hauteur depuis le bas", "Échelle du Journal", "Touche du journal", "Son du journal"], entries.Select(e => e.Key));
    Assert.All(entries, e => Assert.Equal("Affichage", e.Section));
    Assert.Equal(["True", "True", "4", "BottomRight", "6", "K", "1", "0.5", "0.6", "260", "10", "Libre", "60", "1.25", "J", "True"],
      entries.Select(e => Convert.ToString(e.DefaultValue, System.Globalization.CultureInfo.InvariantCulture)));
    // Order tags run from 100 down to 85, one per entry, matching the binding order checked above.
    Assert.Equal(Enumerable.Range(85, 16).Reverse(),
      entries.Select(e => (int)(int?)e.Description.Tags[0].GetType().GetField("Order").GetValue(e.Description.Tags[0])));
    Assert.All(entries, e => Assert.EndsWith(". [Local setting / Réglage local]", e.Description.Description));
    // Reads MinValue and MaxValue by reflection, because the acceptable-value type is generic.
    // Entries without a range give an empty string.
    string Range(ConfigEntryBase e) => e.Description.AcceptableValues is { } r
      ? Invariant($"{r.GetType().GetProperty("MinValue").GetValue(r)}..{r.GetType().GetProperty("MaxValue").GetValue(r)}") : "";
    Assert.Equal(["", "", "1..15", "", "1..20", "", "0.5..3", "0..1", "0..1", "100..800", "6..40", "", "0..600", "0.5..3", "", ""],
      entries.Select(Range));

    Assert.Equal(1536, ((Texture2D)Get("_bookTex")).width);
    Assert.Equal("livre_ouvre", ((AudioClip)Get("_openClip")).name);
    Assert.Equal("livre_ferme", ((AudioClip)Get("_closeClip")).name);
    MethodBase[] patched = [typeof(Skills).GetMethod("RaiseSkill"), typeof(Menu).GetMethod("Show"),
      AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"), typeof(PlayerController).GetMethod("InInventoryEtc")];
    // Each of the four patched methods must list the plugin's Harmony ID among its patch owners.
    Assert.All(patched, m => Assert.Contains("syririx.valgazette", Harmony.GetPatchInfo(m).Owners));
  }

  // ---- 2. Skill-gain bars

  [Fact]
  public void A_skill_gain_shows_its_bar_which_refills_on_a_level_up_and_fades()
  {
    Gain(SkillType.Run, 0.1f);
    Assert.Contains(Line(Run), Texts);
    // The stamina bar's sprites, in the green of a gain.
    Assert.Contains(Engine.Draws, d => d.Texture == W.Atlas && d.Color is { r: 0.5f, g: 0.8f });

    int level = (int)Run.m_level;
    // A gain equal to the next-level requirement forces a level-up outside any frame, so the
    // frames below show the bar's animation after it.
    W.Skills.RaiseSkill(SkillType.Run, Run.GetNextLevelRequirement());
    // Measures the green fill's width over eight frames as the span from the leftmost draw to the
    // rightmost edge, or 0 when nothing green is drawn.
    float[] fills = Enumerable.Range(0, 8).Select(_ =>
    {
      Frame();
      List<Draw> fill = Engine.Draws.Where(d => d.Color is { r: 0.5f, g: 0.8f }).ToList();
      return fill.Count == 0 ? 0f : fill.Max(d => d.Rect.xMax) - fill.Min(d => d.Rect.x);
    }).ToArray();
    Assert.Contains($"Run {level + 1} - ", Texts.Single(t => t.StartsWith("Run")));
    int full = Array.IndexOf(fills, 260f);
    // The fill must reach the full 260 px bar length at some frame and drop below it later,
    // showing a refill after the level-up.
    Assert.True(full >= 0 && fills.Skip(full + 1).Any(f => f < 260f), string.Join(" ", fills));

    // About 4 s after the gain the bar is still shown. After another 1.8 s it is gone, which
    // covers the expiry and the fade.
    Engine.Frame(3f);
    Assert.Contains(Line(Run), Texts);
    Engine.Frame(1.5f);
    Engine.Frame(0.3f);
    Assert.DoesNotContain(Line(Run), Texts);

    Entry("Barres de gain").BoxedValue = false;
    Gain(SkillType.Run, 0.1f);
    Assert.DoesNotContain(Line(Run), Texts);
  }

  [Fact]
  public void A_milestone_is_gold_plays_the_buy_effect_and_lasts_twice_as_long_only_on_an_upward_crossing()
  {
    Skills.Skill ride = W.Skills.GetSkill(SkillType.Ride);
    // The first gain seen, already on a multiple of 10, is no milestone.
    (ride.m_level, ride.m_accumulator) = (30f, 0f);
    Gain(SkillType.Ride, 0.1f);
    Assert.Contains("Ride 30 - 0 %", Texts);
    Clear();
    // Nor is a level that came down onto one.
    ride.m_level = 20f;
    Gain(SkillType.Ride, 0.1f);
    Assert.Contains("Ride 20 - 0 %", Texts);
    Assert.Empty(Engine.Played);
    Clear();

    ride.m_level = 29f;
    // Records a gain at 29 so that the next gain is seen crossing upward into 30.
    W.Skills.RaiseSkill(SkillType.Ride, 0.1f);
    Gain(SkillType.Ride, ride.GetNextLevelRequirement());
    Color gold = Label("Ride 30 - Milestone!").Color;
    Assert.Equal((1f, 0.82f, 0.3f), (gold.r, gold.g, gold.b));
    Assert.Equal(["effect buy"], Engine.Played);
    // About 7.6 s after the milestone it is still shown, roughly twice the 4 s of the normal bar
    // checked in the test above.
    Engine.Frame(7.5f);
    Assert.Contains("Ride 30 - Milestone!", Texts);
    Engine.Frame(1f);
    Engine.Frame(0.3f);
    Assert.DoesNotContain("Ride 30 - Milestone!", Texts);
  }

  [Fact]
  public void A_fourth_skill_makes_the_oldest_bar_fade_and_another_skills_instance_makes_none()
  {
    // A Skills instance other than the player's must not produce a bar.
    new Skills().RaiseSkill(SkillType.Run, 1f);
    Frame();
    Assert.DoesNotContain(Engine.Draws, d => d.Text != null && d.Text.StartsWith("Run"));

    // Three bars at once, one frame apart, so Run is the oldest.
    foreach (SkillType t in new[] { SkillType.Run, SkillType.Pickaxes, SkillType.Crafting })
    {
      W.Skills.RaiseSkill(t, 0.01f);
      Frame();
    }
    Frame();
    Frame();
    Gain(SkillType.Sneak, 0.01f);
    // The fourth skill pushes out Run, which starts fading, while Pickaxes stays fully opaque.
    Assert.True(Label(Line(Run)).Color.a < 1f);
    Assert.Equal(1f, Label(Line(W.Skills.GetSkill(SkillType.Pickaxes))).Color.a);
    Engine.Frame(0.3f);
    Engine.Frame(0.1f);
    Assert.DoesNotContain(Line(Run), Texts);
    // Counts single-line bar texts; the list text holds newlines and is excluded. Three bars
    // remain.
    Assert.Equal(3, Texts.Count(t => t.Contains(" %") && !t.Contains('\n')));
  }

  [Fact]
  public void An_exception_in_the_gain_patch_is_logged_once_and_the_skill_still_rises()
  {
    EffectList buy = W.Store.m_buyEffects;
    // With the buy effects removed, reaching the milestone at 40 fails inside the gain patch.
    W.Store.m_buyEffects = null;
    Skills.Skill swim = W.Skills.GetSkill(SkillType.Swim);
    try
    {
      string log = Captured(() =>
      {
        // Two failing milestone crossings in a row must give one log line in total.
        for (int i = 0; i < 2; i++)
        {
          (swim.m_level, swim.m_accumulator) = (39f, 0f);
          W.Skills.RaiseSkill(SkillType.Swim, 0.1f);
          W.Skills.RaiseSkill(SkillType.Swim, swim.GetNextLevelRequirement());
        }
      });
      Assert.Single(log.Split('\n'), l => l.Contains("[ValGazette] RaiseSkill"));
      // The failure in the patch does not stop the game's own level-up.
      Assert.Equal(40f, swim.m_level);
    }
    finally { W.Store.m_buyEffects = buy; }
  }

  [Fact]
  public void The_bar_position_follows_its_setting()
  {
    // Changes a setting, waits three frames for the preview bar, and returns the preview label's
    // rectangle.
    Rect Preview(Action change)
    {
      Clear();
      change();
      for (int i = 0; i < 3; i++) Frame();
      return Label("Preview 10 - 60 %").Rect;
    }
    // The y of 648 is 0.6 × 1080, the default vertical position.
    Assert.Equal(new Rect(350, 648, 260, 24), Preview(() => Entry("Position horizontale de la barre").BoxedValue = 0.25f));
    Entry("Position horizontale de la barre").BoxedValue = 0.5f;
    Assert.Equal(new Rect(1700, 304, 200, 24), Preview(() => Choose("Position de la barre", "SousMinimap")));
    // With the small minimap hidden, the under-minimap placement falls back to the free position,
    // here y = 0.5 × 1080 = 540.
    W.Minimap.m_smallRoot.activeSelf = false;
    Assert.Equal(new Rect(830, 540, 260, 24), Preview(() => Entry("Position verticale de la barre").BoxedValue = 0.5f));
    W.Minimap.m_smallRoot.activeSelf = true;
    Assert.Equal(new Rect(830, 986, 260, 24), Preview(() => Choose("Position de la barre", "BasCentre")));
    Gain(SkillType.Run, 0.01f);
    // A real bar and the preview are both drawn near the bottom, so two texts lie below y 980,
    // each with its own x.
    Assert.Equal([692f, 968f], Engine.Draws.Where(d => d.Text != null && d.Color is not { r: 0, g: 0, b: 0 })
      .Select(d => d.Rect).Where(r => r.y > 980).Select(r => r.x));
  }

  [Fact]
  public void Without_the_stamina_bar_sprites_the_bar_is_plain()
  {
    UnityEngine.UI.Image fill = Hud.instance.m_staminaBar2Fast.m_bar.GetComponent<UnityEngine.UI.Image>();
    Sprite sprite = fill.sprite;
    fill.sprite = null;
    // The cached fill sprite is cleared so the plugin looks again and finds none. It is cleared
    // again in finally so the next test picks up the restored sprite.
    Set("_barFillSpr", null);
    try
    {
      Gain(SkillType.Run, 0.01f);
      Assert.Contains(Engine.Draws, d => d.Texture == Texture2D.whiteTexture && d.Color is { r: 0.5f, g: 0.8f });
      Assert.DoesNotContain(Engine.Draws, d => d.Texture == W.Atlas);
    }
    finally
    {
      fill.sprite = sprite;
      Set("_barFillSpr", null);
    }
  }

  // ---- 3. Settings preview

  [Fact]
  public void Each_display_setting_shows_the_preview_for_three_seconds()
  {
    // Each of these settings, changed alone, must bring up the preview bar.
    foreach ((string key, object value) in new (string, object)[] { ("Position horizontale de la barre", 0.3f),
      ("Position verticale de la barre", 0.3f), ("Échelle du texte", 1.5f), ("Longueur de la barre", 300f),
      ("Hauteur de la barre", 12f), ("Hauteur depuis le bas", 70f) })
    {
      Clear();
      Entry(key).BoxedValue = value;
      Frame();
      Assert.Contains("Preview 10 - 60 %", Texts);
    }
    Clear();
    Choose("Position de la barre", "BasCentre");
    // At 2.9 s the preview is still shown. By 3.5 s it has expired and faded out.
    Engine.Frame(2.9f);
    Assert.Contains("Preview 10 - 60 %", Texts);
    Engine.Frame(0.2f);
    Engine.Frame(0.3f);
    Engine.Frame(0.1f);
    Assert.DoesNotContain("Preview 10 - 60 %", Texts);
  }

  // ---- 4. Skill list

  [Fact]
  public void The_skill_list_shows_the_top_skills_in_its_corner_and_K_toggles_it_unless_typing()
  {
    Engine.Frame(0.6f);
    List<Skills.Skill> top = W.Skills.GetSkillList();
    // Rebuilds the list the way the plugin is expected to: skills with level under 1 and nothing
    // accumulated are dropped, the rest are sorted by level, highest first, and six are kept, the
    // default count.
    top.RemoveAll(s => s.m_level < 1f && s.m_accumulator <= 0f);
    top.Sort((a, b) => b.m_level.CompareTo(a.m_level));
    top = top.Take(6).ToList();
    string list = string.Join("\n", top.Select(Line));
    // The height is 6 lines × 24 px = 144, in the bottom-right corner.
    Assert.Equal(new Rect(1648, 844, 260, 144), Label(list).Rect);

    Frame(KeyCode.K);
    Assert.DoesNotContain(list, Texts);
    W.Chat.m_hasFocus = true;
    // While chat has focus, K does nothing, so the list stays hidden.
    Frame(KeyCode.K);
    Assert.DoesNotContain(list, Texts);
    W.Chat.m_hasFocus = false;
    Frame(KeyCode.K);
    Assert.Contains(list, Texts);

    Entry("Nombre de compétences listées").BoxedValue = 2;
    Choose("Coin de la liste", "TopLeft");
    Engine.Frame(0.6f);
    // Two lines give 2 × 24 = 48 px, and the list is placed 12 px from the top-left.
    Assert.Equal(new Rect(12, 12, 260, 48), Label(string.Join("\n", top.Take(2).Select(Line))).Rect);
    Entry("Liste des compétences").BoxedValue = false;
    Engine.Frame(0.6f);
    Assert.Empty(Texts);
  }

  // ---- 5. Journal window

  [Fact]
  public void J_opens_the_journal_on_its_cover_with_the_cursor_free_and_Esc_closes_it()
  {
    Frame(KeyCode.J);
    Assert.Contains("The Val'Gazette", Texts);
    Assert.Equal(["sound livre_ouvre"], Engine.Played);
    Draw book = Engine.Draws.Single(d => d.Texture == Get("_bookTex"));
    // The book is at most 90 % of the 1080 px screen height, with width 1.5 × height.
    Assert.True(book.Rect.height <= 0.9f * 1080 + 0.01f && book.Rect.width == 1.5f * book.Rect.height);
    // Cursor release and the inventory check are asserted one frame later.
    Frame();
    Assert.Equal(CursorLockMode.None, ZCursor.LockState);
    Assert.True(W.Controller.InInventoryEtc());

    // While the journal is open, Esc closes it and plays the close sound without opening the menu.
    Frame(KeyCode.Escape);
    Assert.Equal(["sound livre_ferme"], Engine.Played);
    Assert.False(Menu.IsVisible());
    Frame();
    Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);
    Assert.False(W.Controller.InInventoryEtc());

    W.Chat.m_hasFocus = true;
    Frame(KeyCode.J);
    // J is ignored while chat has focus.
    Assert.False((bool)Get("_journalVisible"));
    // Closed, Esc opens the menu as usual.
    W.Chat.m_hasFocus = false;
    Frame(KeyCode.Escape);
    Assert.True(Menu.IsVisible());

    // A smaller scale makes a smaller book.
    W.Menu.m_visible = false;
    Entry("Échelle du Journal").BoxedValue = 0.5f;
    Frame(KeyCode.J);
    Assert.True(Engine.Draws.Single(d => d.Texture == Get("_bookTex")).Rect.height < book.Rect.height);
  }

  [Fact]
  public void Without_its_files_the_journal_uses_the_games_panel_and_sounds_and_the_sound_setting_silences_it()
  {
    object cover = Get("_bookTex"), open = Get("_openClip"), close = Get("_closeClip");
    Set("_bookTex", null);
    Set("_openClip", null);
    Set("_closeClip", null);
    // The game's inventory panel sprite, which the journal falls back to when the cover image is
    // missing.
    Sprite panel = Resources.FindObjectsOfTypeAll<Sprite>().Single(s => s.name == "woodpanel_playerinventory");
    try
    {
      Frame(KeyCode.J);
      Assert.Equal(["effect inventory open"], Engine.Played);
      Assert.Equal(W.Atlas, Engine.Draws.First(d => d.Texture != null).Texture);
      Frame(KeyCode.J);
      Assert.Equal(["effect inventory close"], Engine.Played);

      // Renaming the panel and clearing the sprite cache leaves no sprite, so the fallback is a
      // translucent black box.
      panel.name = "gone";
      Set("_sprites", null);
      Clear();
      Frame(KeyCode.J);
      Assert.Equal(new Color(0f, 0f, 0f, 0.375f), Engine.Draws.First(d => d.Texture != null).Color);

      Entry("Son du journal").BoxedValue = false;
      // This J closes the journal opened above; with the sound setting off, nothing is played.
      Frame(KeyCode.J);
      Assert.Empty(Engine.Played);
    }
    finally
    {
      Set("_bookTex", cover);
      Set("_openClip", open);
      Set("_closeClip", close);
      // Restores the panel's name and clears the cache again so the next test finds the sprite.
      panel.name = "woodpanel_playerinventory";
      Set("_sprites", null);
    }
  }

  [Fact]
  public void LoadWav_reads_16_bit_PCM_only_and_a_truncated_data_chunk()
  {
    string path = Path.GetTempFileName();
    AudioClip Load(byte[] wav)
    {
      File.WriteAllBytes(path, wav);
      // LoadWav is private and static, so it is invoked by reflection with no target.
      return (AudioClip)typeof(ValGazettePlugin).GetMethod("LoadWav", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [path]);
    }
    AudioClip mono = Load(Wav(1, 1, 16, [16384, -32768, 0]));
    Assert.Equal((1, 3, 8000), (mono.channels, mono.samples, mono.frequency));
    Assert.Equal([0.7f, -1.4f, 0f], mono.data);
    AudioClip stereo = Load(Wav(1, 2, 16, [1, 2, 3, 4]));
    Assert.Equal((2, 2, 4), (stereo.channels, stereo.samples, stereo.data.Length));
    // A format other than 1 and an 8-bit file both give null.
    Assert.Null(Load(Wav(3, 1, 16, [1, 2])));
    Assert.Null(Load(Wav(1, 1, 8, [1, 2])));
    // A data size of 1000 bytes with only two samples written still yields the two samples
    // present.
    Assert.Equal(2, Load(Wav(1, 1, 16, [5, 6], dataSize: 1000)).samples);
    File.Delete(path);
  }

  // ---- 6. Page 1

  private static List<string> Page1()
  {
    // J toggles, so a journal left open is closed first; the next press opens it on page one.
    if ((bool)Get("_journalVisible")) Frame(KeyCode.J);
    Frame(KeyCode.J);
    return Texts;
  }

  [Fact]
  public void Page_one_shows_the_next_boss_the_bosses_exploration_trophies_recipes_and_skills()
  {
    List<string> t = Page1();
    Assert.Contains("Next boss: The Elder", t);
    Assert.Contains("Summon: Match x2", t);
    Assert.Equal(new Color(0.6f, 0.15f, 0.1f, 0.5f), Label("(you have 1)").Color);
    Assert.Contains("Wood : 12 / 5", t);
    Assert.Equal(["✓ Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "Other bosses", "The Queen"],
      t.SkipWhile(s => s != "Boss  1 / 6").Skip(1).Take(7));
    Assert.Equal(["Biomes discovered: 2 / 7", "Meadows  ·", "Black Forest  ·", "???", "???  ·", "???  ·", "???", "???"],
      t.SkipWhile(s => s != "Exploration").Skip(1).Take(8));
    // Counts the cells of a 50 × 50 explored grid whose centre lies within 10000 units of the
    // origin (squared distance at most 1e8), with cells 500 units wide. For example, cell 0 is at
    // offset (−25, −25), squared distance 1250 × 250000 = 3.125e8, so it is outside; cell 1275 is
    // at (0, 0), so it is inside. The percentage of explored cells among those inside is printed
    // with two decimals.
    float inside = 0, explored = 0;
    for (int i = 0; i < 2500; i++)
      if (((i % 50 - 25) * (i % 50 - 25) + (i / 50 - 25) * (i / 50 - 25)) * 500f * 500f <= 1e8f)
      {
        inside++;
        explored += W.Minimap.m_explored[i] ? 1 : 0;
      }
    Assert.Contains($"Map explored: {(100 * explored / inside).ToString("0.00", CultureInfo.InvariantCulture)}%", t);
    Assert.Contains("Trophies: 3 / 7", t);
    Assert.Equal(["Known: 3 / 7", "Stone axe — missing : Stone", "Leather helmet — missing : Workbench level 2", "Copper knife — missing : Copper +1"],
      t.SkipWhile(s => s != "Recipes").Skip(1).Take(4));
    Skills.Skill wood = W.Skills.GetSkill(SkillType.WoodCutting);
    // The damage range starts at a value interpolated from 25 to 75 by level/100 and spans 25
    // points. For example, level 20 gives 35-60 %. The tier is the next multiple of ten: 23 gives
    // 30. The loss is a quarter of the level: 24 gives 6.0.
    float lo = Mathf.Lerp(25, 75, wood.m_level / 100);
    Assert.Equal(Invariant($"Woodcutting {(int)wood.m_level}|tier {((int)wood.m_level / 10 + 1) * 10}|(−{wood.m_level * 0.25f:0.0})|– Woodcutting: damage at {lo:0}-{lo + 25:0}% of the tool"),
      string.Join("|", t.SkipWhile(s => !s.StartsWith("Woodcutting")).Take(4)));
  }

  [Fact]
  public void The_next_boss_skips_the_defeated_ones()
  {
    ZoneSystem.instance.m_globalKeys.Add("defeated_elder");
    Assert.Contains("Next boss: Bonemass", Page1());
    ZoneSystem.instance.m_globalKeys.UnionWith(["defeated_bonemass", "defeated_moder", "defeated_yagluth"]);
    Assert.Contains("All bosses are defeated.", Page1());
    // Removes the keys this test added, since the world is shared.
    ZoneSystem.instance.m_globalKeys.ExceptWith(["defeated_elder", "defeated_bonemass", "defeated_moder", "defeated_yagluth"]);
  }

  [Fact]
  public void One_known_material_unlocks_a_one_ingredient_recipe_and_the_next_closest_recipe_takes_its_place()
  {
    Recipe axe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "axe_stone");
    // With only one ingredient required, the axe becomes craftable and leaves the missing list,
    // and Bronze moves up as the third entry.
    axe.m_requireOnlyOneIngredient = true;
    try
    {
      Assert.Equal(["Leather helmet — missing : Workbench level 2", "Copper knife — missing : Copper +1", "Bronze — missing : Copper +2"],
        Page1().SkipWhile(s => !s.StartsWith("Known:")).Skip(1).Take(3));
    }
    finally { axe.m_requireOnlyOneIngredient = false; }
  }

  [Fact]
  public void The_loss_on_death_tells_a_reset_world_a_protected_death_and_no_loss()
  {
    Skills.Skill wood = W.Skills.GetSkill(SkillType.WoodCutting);
    // The third line of the Woodcutting block is the loss tag.
    string Tag() => Page1().SkipWhile(s => !s.StartsWith("Woodcutting")).Skip(2).First();
    ZoneSystem.instance.m_globalKeys.Add("DeathSkillsReset");
    // In a reset world the whole level is lost.
    Assert.Equal(Invariant($"(−{wood.m_level:0.0})"), Tag());
    ZoneSystem.instance.m_globalKeys.Remove("DeathSkillsReset");
    W.Player.m_timeSinceDeath = 0f;
    // Right after a death the loss is shown as protected.
    Assert.Equal("(protected)", Tag());
    W.Player.m_timeSinceDeath = 999999f;
    W.Skills.m_DeathLowerFactor = 0f;
    Assert.Equal("", Tag());
    // Restores the factor that the quarter-level loss in the other tests depends on.
    W.Skills.m_DeathLowerFactor = 0.25f;
  }

  // ---- 7 and 8. Page 2 and paging

  [Fact]
  public void Page_two_groups_the_trophies_by_biome_and_names_only_owned_ones_under_the_mouse()
  {
    Page1();
    Frame(KeyCode.RightArrow);
    // Leaves out percentages, the page counter and the back arrow, keeping the count and the biome
    // headings.
    Assert.Equal(["Trophies 3 / 7", "Meadows", "Black Forest", "???", "???", "Other"],
      Texts.Where(s => !s.Contains('%') && !s.Contains(" / 2") && s != "◄"));
    // Owned trophies get a translucent gold frame; there are three.
    List<Rect> owned = Engine.Draws.Where(d => d.Color is { r: 1f, g: 0.82f, b: 0.3f, a: 0.35f }).Select(d => d.Rect).ToList();
    Assert.Equal(3, owned.Count);
    // The last owned trophy is the Eikthyr trophy; the Elder trophy, not owned, stands next to it.
    Rect eikthyr = owned[2];
    foreach ((float x, string name) in new[] { (eikthyr.center().x, "Eikthyr trophy"), (eikthyr.xMax + eikthyr.width / 2, "???") })
    {
      // GUI rectangles count y from the top, while the mouse counts from the bottom, so y is
      // flipped against the 1080 px height.
      Input.mousePosition = new Vector3(x, 1080 - eikthyr.center().y, 0);
      Frame();
      Assert.Equal(Color.white, Label(name).Color);
    }
  }

  [Fact]
  public void Arrow_keys_and_clicks_turn_the_page_within_one_and_two_and_each_opening_starts_on_page_one()
  {
    Page1();
    Assert.Contains("1 / 2", Texts);
    // On page one, the left arrow changes nothing and plays no sound.
    Frame(KeyCode.LeftArrow);
    Assert.Empty(Engine.Played);
    Frame(KeyCode.RightArrow);
    Assert.Equal(["sound livre_ouvre"], Engine.Played);
    Assert.Contains("2 / 2", Texts);
    Frame(KeyCode.RightArrow);
    Assert.Empty(Engine.Played);
    Assert.Contains("2 / 2", Texts);

    Rect prev = Label("◄").Rect;
    Input.mousePosition = new Vector3(prev.center().x, 1080 - prev.center().y, 0);
    // Mouse button 0 pressed over the back arrow returns to the cover.
    Engine.Frame(0.1f, null, [0]);
    Assert.Contains("The Val'Gazette", Texts);
    Rect next = Label("►").Rect;
    Input.mousePosition = new Vector3(next.center().x, 1080 - next.center().y, 0);
    Engine.Frame(0.1f, null, [0]);
    Assert.Contains("Trophies 3 / 7", Texts);
    // Reopening always starts on page one.
    Assert.Contains("The Val'Gazette", Page1());
  }

  // ---- 9. Language, and the drawing rule

  [Fact]
  public void In_French_the_texts_are_French_with_a_decimal_comma()
  {
    World.SetLanguage(true);
    try
    {
      List<string> t = Page1();
      Assert.Contains("Invocation : Allumette x2", t);
      Assert.Contains(t, s => s.StartsWith("Biomes découverts : "));
      // French output uses a decimal comma and a space before % and the colon.
      Assert.Contains(t, s => System.Text.RegularExpressions.Regex.IsMatch(s, @"^Carte explorée : \d+,\d\d %$"));
      Assert.Contains(t, s => System.Text.RegularExpressions.Regex.IsMatch(s, @"^\(−\d+,\d\)$"));
      Frame(KeyCode.J);
      Entry("Échelle du texte").BoxedValue = 1.2f;
      Frame();
      Assert.Contains("Aperçu 10 - 60 %", Texts);
    }
    // Skill names are kept in the language first seen: forget the French ones.
    finally { ((System.Collections.IDictionary)Get("Names")).Clear(); }
  }

  [Fact]
  public void An_exception_while_drawing_turns_the_display_off_with_one_error()
  {
    Skills skills = W.Player.m_skills;
    // With no skills object, the first drawing frame throws.
    W.Player.m_skills = null;
    try
    {
      string log = Captured(() =>
      {
        Engine.Frame(0.6f);
        Engine.Frame(0.6f);
      });
      // Two frames, one error line: after the first failure the display is off.
      Assert.Single(log.Split('\n'), l => l.Contains("Display disabled after an error"));
      W.Player.m_skills = skills;
      Engine.Frame(0.6f);
      // Restoring the skills does not bring the display back; only resetting _broken does, in
      // finally.
      Assert.Empty(Engine.Draws);
    }
    finally
    {
      W.Player.m_skills = skills;
      Set("_broken", false);
    }
  }
}

internal static class RectCentre
{
  /// <summary>
  /// Centre of the rectangle: x plus half the width, y plus half the height. The tests use it to
  /// aim the mouse at a drawn label.
  /// </summary>
  public static Vector2 center(this Rect r) => new(r.x + r.width / 2, r.y + r.height / 2);
}
