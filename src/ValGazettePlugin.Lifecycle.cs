/*
 * Sets up and runs the plugin's input. Awake binds every setting into one config section, loads an
 * optional journal background and book sounds from the plugin folder, and hooks a preview bar to
 * the layout settings. It then sets _inst and applies the Harmony patches. Update reads keys each
 * frame: the list and journal toggles, then, only while the journal is open and no text field has
 * focus, page changes by arrow keys or by clicks on the arrow rectangles stored by DrawJournal in
 * the previous OnGUI. PlayBookSound prefers the loaded clips and otherwise uses the game's
 * inventory effects.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using static Skills;

namespace ValGazette;
public partial class ValGazettePlugin
{
    private void Awake()
    {
      // Cfg hands each entry a decreasing Order, so the settings are listed in the order they are
      // bound here.
      _showBars = Cfg("Barres de gain", true, "Show a bar on each skill gain. / Affiche une barre à chaque gain de compétence.");
      _showList = Cfg("Liste des compétences", true, "Show the fixed list of your top skills (K hides it). / Affiche la liste fixe de vos meilleures compétences (K la masque).");
      // RaiseSkillPatch doubles this duration for milestone popups.
      _popupSeconds = Cfg("Durée de la fenêtre", 4f,
          "How long the gain line stays, in seconds (3 different skills at most at once). / Durée d'affichage de la ligne de gain, en secondes (3 compétences différentes au maximum en même temps).",
          new AcceptableValueRange<float>(1f, 15f));
      _corner = Cfg("Coin de la liste", Corner.BottomRight, "Screen corner of the list. / Coin de l'écran où se place la liste.");
      _listCount = Cfg("Nombre de compétences listées", 6,
          "Number of skills in the list (highest first). / Nombre de compétences affichées dans la liste (les plus hautes).",
          new AcceptableValueRange<int>(1, 20));
      _toggleKey = Cfg("Touche de la liste", KeyCode.K, "Key that hides or shows the list. / Touche qui masque ou affiche la liste.");
      _scale = Cfg("Échelle du texte", 1f, "Text scale. / Échelle du texte.", new AcceptableValueRange<float>(0.5f, 3f));
      _popupX = Cfg("Position horizontale de la barre", 0.5f,
          "Center of the gain bar, 0 = left edge, 1 = right edge. / Centre de la barre des gains, 0 = bord gauche, 1 = bord droit.",
          new AcceptableValueRange<float>(0f, 1f));
      _popupY = Cfg("Position verticale de la barre", 0.6f,
          "Top of the gain bar, 0 = top of the screen, 1 = bottom. / Haut de la barre des gains, 0 = haut de l'écran, 1 = bas.",
          new AcceptableValueRange<float>(0f, 1f));
      _barLength = Cfg("Longueur de la barre", 260f,
          "Gain bar length, in pixels at scale 1. / Longueur de la barre des gains, en pixels à l'échelle 1.",
          new AcceptableValueRange<float>(100f, 800f));
      _barHeight = Cfg("Hauteur de la barre", 10f,
          "Gain bar height, in pixels at scale 1. / Hauteur de la barre des gains, en pixels à l'échelle 1.",
          new AcceptableValueRange<float>(6f, 40f));
      // SousMinimap falls back to the X/Y position while the minimap is hidden, because MapRect
      // then returns null.
      _barPos = Cfg("Position de la barre", BarPos.Libre, "Libre = free, uses the X/Y positions. SousMinimap = under the minimap, at its width (X/Y if it is hidden). BasCentre = bottom of the screen, bars side by side and centered (see Hauteur depuis le bas). / Libre : positions X/Y. SousMinimap : sous la minimap, à sa largeur (X/Y si elle est cachée). BasCentre : en bas de l'écran, barres côte à côte et centrées (voir Hauteur depuis le bas).");
      _bottomOffset = Cfg("Hauteur depuis le bas", 60f,
          "BasCentre mode only: distance from the screen bottom to the bars, in pixels at scale 1. / Mode BasCentre seulement : distance entre le bas de l'écran et le bas des barres, en pixels à l'échelle 1.",
          new AcceptableValueRange<float>(0f, 600f));

      _journalScale = Cfg("Échelle du Journal", 1.25f, "Journal size, independent of the bar scale. / Taille du Journal, indépendante de l'échelle des barres.",
          new AcceptableValueRange<float>(0.5f, 3f));
      // Optional journal background: journal.png next to the plugin.
      string cover = Path.Combine(Path.GetDirectoryName(Info.Location), "journal.png");
      if (File.Exists(cover))
      {
        // LoadImage resizes the texture to the PNG's dimensions, so the initial 2x2 size does not
        // remain.
        Texture2D tex = new(2, 2, TextureFormat.RGBA32, false);
        byte[] png = File.ReadAllBytes(cover);
        // ImageConversion.LoadImage called through reflection, on its (Texture2D, byte[]) overload.
        try { if ((bool)typeof(ImageConversion).GetMethod("LoadImage", [typeof(Texture2D), typeof(byte[])]).Invoke(null, [tex, png])) _bookTex = tex; }
        catch (Exception e) { Logger.LogWarning(T("journal.png ignoré : " + e.Message, "journal.png ignored: " + e.Message)); }
      }
      string soundDir = Path.GetDirectoryName(Info.Location);
      _openClip = LoadWav(Path.Combine(soundDir, "livre_ouvre.wav"));
      _closeClip = LoadWav(Path.Combine(soundDir, "livre_ferme.wav"));
      // The AudioSource is added only when at least one clip loaded, and PlayBookSound checks it
      // before use.
      if (_openClip || _closeClip) _sfx = gameObject.AddComponent<AudioSource>();

      EventHandler refreshPreview = (_, _) =>
      {
        // Any layout change shows a single preview bar typed SkillType.None. RaiseSkillPatch
        // returns early for None, so no real gain ever updates it.
        Popup preview = Popups.Find(p => p.Type == SkillType.None);
        // Disp starts equal to Pct, so the preview appears already filled to 60%.
        if (preview == null) Popups.Add(preview = new Popup { Type = SkillType.None, Text = T("Aperçu 10 - 60 %", "Preview 10 - 60 %"), Pct = 0.6f, Disp = 0.6f });
        // Each further change pushes its expiry 3 s forward, so the preview stays while settings
        // are being adjusted.
        preview.Expire = Time.unscaledTime + 3f;
      };
      _popupX.SettingChanged += refreshPreview;
      _popupY.SettingChanged += refreshPreview;
      _scale.SettingChanged += refreshPreview;
      _barLength.SettingChanged += refreshPreview;
      _barHeight.SettingChanged += refreshPreview;
      _barPos.SettingChanged += refreshPreview;
      _bottomOffset.SettingChanged += refreshPreview;

      _journalKey = Cfg("Touche du journal", KeyCode.J, "Key that opens or closes the journal. / Touche qui ouvre ou ferme le journal.");
      _journalSound = Cfg("Son du journal", true, "Page sound when the journal opens or closes. / Son de page à l'ouverture et à la fermeture du journal.");

      // The patches reach the instance only through _inst, so it is set before any of them are
      // applied.
      _inst = this;
      Harmony harmony = new(ModGUID);
      harmony.PatchAll(typeof(RaiseSkillPatch));
      harmony.PatchAll(typeof(MenuShowPatch));
      harmony.PatchAll(typeof(MouseCapturePatch));
      harmony.PatchAll(typeof(JournalBlocksInputPatch));
    }

    private void Update()
    {
      // Toggle keys are ignored while a chat, console or text field has focus.
      if (Input.GetKeyDown(_toggleKey.Value) && !TypingInChat()) _listVisible = !_listVisible;
      if (Input.GetKeyDown(_journalKey.Value) && !TypingInChat()) SetJournal(!_journalVisible);
      if (!_journalVisible || TypingInChat()) return;
      if (Input.GetKeyDown(KeyCode.LeftArrow)) SetPage(_page - 1);
      if (Input.GetKeyDown(KeyCode.RightArrow)) SetPage(_page + 1);
      if (Input.GetMouseButtonDown(0))
      {
        // Input.mousePosition has y up from the bottom; flipping it matches the GUI coordinates of
        // the arrow rectangles.
        Vector2 m = new(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        if (_prevArrow.Contains(m)) SetPage(_page - 1);
        else if (_nextArrow.Contains(m)) SetPage(_page + 1);
      }
    }

    private void PlayBookSound(bool open)
    {
      if (!_journalSound.Value) return;
      // A missing clip for this direction falls back to the game effect even when the other clip
      // loaded.
      if (open ? _openClip : _closeClip)
      {
        if (_sfx) _sfx.PlayOneShot(open ? _openClip : _closeClip);
        return;
      }
      // Without a .wav: the inventory open/close effects of the game.
      Player p = Player.m_localPlayer;
      InventoryGui inv = InventoryGui.instance;
      // Plays at the player's position; with no player or inventory GUI nothing plays.
      if (p && inv) (open ? inv.m_openInventoryEffects : inv.m_closeInventoryEffects).Create(p.transform.position, Quaternion.identity);
    }

    /// <summary>
    /// Binds under the single Section, tags each description as a local setting, and hands out
    /// Order 100, 99, 98 and so on, so later settings sort below earlier ones.
    /// </summary>
    private ConfigEntry<T> Cfg<T>(string name, T value, string description, AcceptableValueBase range = null)
      => Config.Bind(Section, name, value, new ConfigDescription(description + " [Local setting / Réglage local]", range,
           new ConfigurationManagerAttributes { Order = _order-- }));
}
