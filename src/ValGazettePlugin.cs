/*
 * Holds the plugin's shared state and the journal's drawing. Config entries, the Popups list and
 * the per-skill caches are static and read directly by the patch classes, which reach instance
 * state through _inst. Three patches tie the open journal to the game: Esc closes it instead of
 * the menu, the cursor is released, and player input is handled as in an inventory window.
 * DrawJournal lays out the rows from RefreshJournal or RefreshTrophies in two columns over
 * journal.png or a wooden panel, scales them to fit the screen, and records the page arrow
 * rectangles for Update. DrawBar and DrawSprite render bars and nine-sliced sprites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static Skills;

namespace ValGazette;

[BepInPlugin(ModGUID, ModName, ModVersion)]
[BepInProcess("valheim.exe")]
public partial class ValGazettePlugin : BaseUnityPlugin
{
  /// <summary>
  /// pct is a bar fill for 'B' and 'K' rows, a 1/0 done or enough flag for 'G' and 'V' rows, and an
  /// index into _iconRows for 'R' rows.
  /// </summary>
  private void Row(char kind, string text = "", float pct = 0f, Sprite icon = null)
    => _rows.Add((kind, text, pct, icon));

  internal const string ModName = "ValGazette";
  internal const string ModVersion = "0.1.2";
  private const string Author = "Syririx";
  private const string ModGUID = "syririx.valgazette";
  private const string Section = "Affichage";

  /// <summary>
  /// When a new skill would make a fourth active popup, RaiseSkillPatch expires the oldest active
  /// one.
  /// </summary>
  private const int MaxPopups = 3;
  /// <summary>
  /// Seconds between rebuilds of the corner list text.
  /// </summary>
  private const float ListRefresh = 0.5f;

  private static ConfigEntry<bool> _showBars, _showList;
  private static ConfigEntry<float> _popupSeconds;
  private static ConfigEntry<Corner> _corner;
  private static ConfigEntry<int> _listCount;
  private static ConfigEntry<KeyCode> _toggleKey;
  private static ConfigEntry<float> _scale, _popupX, _popupY;
  private static ConfigEntry<float> _barLength, _barHeight;
  private static ConfigEntry<BarPos> _barPos;
  private static ConfigEntry<float> _bottomOffset;
  private static ConfigEntry<float> _journalScale;
  private static ConfigEntry<KeyCode> _journalKey;
  private static ConfigEntry<bool> _journalSound;

  private bool _listVisible = true;
  private string _listText = "";
  /// <summary>
  /// Starts at 100 and is decremented by each Cfg call.
  /// </summary>
  private int _order = 100;
  private bool _broken;
  private float _nextListRefresh;
  private int _listLines;
  private GUIStyle _style;

  /// <summary>
  /// RaiseSkillPatch adds and updates entries, and OnGUI animates and removes them; each SkillType
  /// has at most one entry.
  /// </summary>
  private static readonly List<Popup> Popups = [];
  private static readonly Dictionary<SkillType, string> Names = [];
  /// <summary>
  /// Last level seen per skill, used to detect a rise onto a multiple of 10. The first gain seen
  /// for a skill only records the level, with no milestone.
  /// </summary>
  private static readonly Dictionary<SkillType, int> LastLevel = [];
  private static ValGazettePlugin _inst;

  private bool _journalVisible;
  private float _journalAlpha;
  private float _nextJournalRefresh;
  private GUIStyle _titleStyle, _headStyle, _lineStyle, _effStyle;
  private Dictionary<string, Sprite> _sprites;
  private Texture2D _bookTex;
  private Material _bgMat;

  private static readonly Color Orange = new(1f, 0.63f, 0.24f);
  private static readonly Color Gold = new(1f, 0.82f, 0.3f);
  private static readonly Color Grey = new(0.7f, 0.7f, 0.7f);

  // Journal rows: kind, text, value (bar fill or icon row index), icon.
  private readonly List<(char, string, float, Sprite)> _rows = new();
  /// <summary>
  /// Trophy icon rows for page 2: sprite, localized label, and whether the player owns it.
  /// </summary>
  private readonly List<(Sprite, string, bool)[]> _iconRows = new();

  /// <summary>
  /// One gain bar. Pct is the target fill and Disp the fill being drawn; Wrap is a pending refill
  /// after a level-up, Alpha is the fade, and Expire is the unscaled time when fading starts.
  /// </summary>
  private sealed class Popup
  {
    public SkillType Type;
    public string Text = "";
    public float Pct;
    public float Expire;
    public int Level;
    public bool Wrap;
    public bool Milestone;
    public float Disp;
    public float Alpha;
    public float Y = float.NaN;   // animated vertical position, NaN until first drawn
  }

  // ---------------- journal ----------------

  // While the journal is open, a menu request (Esc) closes the journal instead of opening the menu.
  [HarmonyPatch(typeof(Menu), "Show")]
  private static class MenuShowPatch
  {
    /// <summary>
    /// Returning false skips Menu.Show, so the first Esc only closes the journal.
    /// </summary>
    private static bool Prefix()
    {
      if (_inst == null || !_inst._journalVisible) return true;
      _inst.SetJournal(false);
      return false;
    }
  }

  // Keeps the cursor free while the journal is open.
  [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
  private static class MouseCapturePatch
  {
    // A visible menu keeps control of the cursor.
    private static void Postfix()
    {
      // Runs after the camera's own cursor handling, so the unlock below overrides it on every
      // update while the journal is open.
      if (_inst == null || !_inst._journalVisible || Menu.IsVisible()) return;
      ZCursor.LockState = CursorLockMode.None;
      ZCursor.Show();
    }
  }

  // The open journal counts as an inventory-like window, so player input is blocked.
  [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
  private static class JournalBlocksInputPatch
  {
    private static void Postfix(ref bool __result)
    {
      // Overrides the original result only while the journal is open; otherwise the game's value
      // is kept.
      if (_inst != null && _inst._journalVisible) __result = true;
    }
  }

  private Sprite Spr(string name)
  {
    // Indexes every loaded sprite by name on the first call, keeping the first of any duplicates;
    // sprites loaded after that are not in the index.
    _sprites ??= Resources.FindObjectsOfTypeAll<Sprite>()
      .GroupBy(sp => sp.name).ToDictionary(g => g.Key, g => g.First());
    return _sprites.TryGetValue(name, out Sprite sp) ? sp : null;
  }

  private static void FindBarSprites()
  {
    // Stops searching once the fill sprite is known, even if no background was found; until then
    // it retries on every call.
    if (_barFillSpr != null || !Hud.instance) return;

    // The fill sprite is taken from the HUD's fast stamina bar image.
    GuiBar bar = Hud.instance.m_staminaBar2Fast;
    Image barImg = bar && bar.m_bar ? bar.m_bar.GetComponent<Image>() : null;
    _barFillSpr = barImg ? barImg.sprite : null;

    // Background of the stamina bar: the first image under its root that is neither of the two fills.
    RectTransform root = Hud.instance.m_staminaBar2Root;
    if (!root) return;
    Image slow = Hud.instance.m_staminaBar2Slow && Hud.instance.m_staminaBar2Slow.m_bar
      ? Hud.instance.m_staminaBar2Slow.m_bar.GetComponent<Image>() : null;
    // Includes inactive children; the first image with a sprite that is not one of the two fills
    // becomes the background.
    foreach (Image img in root.GetComponentsInChildren<Image>(true))
    {
      if (img == barImg || img == slow || !img.sprite) continue;
      _barBgSpr = img.sprite;
      _barBgCol = img.color;
      return;
    }
  }

  // Drawn with the stamina bar's sprites when they are found, with plain textures otherwise.
  private static void DrawBar(Rect r, float pct, Color fill, float alpha, float s)
  {
    FindBarSprites();
    r = new Rect(Mathf.Round(r.x), Mathf.Round(r.y), Mathf.Round(r.width), Mathf.Round(r.height));
    if (_barFillSpr != null && _barBgSpr != null)
    {
      // A near-white background is replaced by an opaque dark brown.
      Color c = _barBgCol.r > 0.9f && _barBgCol.g > 0.9f && _barBgCol.b > 0.9f
        ? new Color(0.12f, 0.09f, 0.06f, 0.85f) : _barBgCol;
      GUI.color = new Color(c.r, c.g, c.b, c.a * alpha);
      DrawSprite(_barBgSpr, r, s);
      if (pct > 0f)
      {
        GUI.color = new Color(fill.r, fill.g, fill.b, alpha);
        // Fill width is clamped to the bar and rounded: pct 0.456 on 260 px gives 119 px.
        DrawSprite(_barFillSpr, new Rect(r.x, r.y, Mathf.Round(r.width * Mathf.Clamp01(pct)), r.height), s);
      }
      GUI.color = Color.white;
      return;
    }

    // Without sprites: plain bar
    Texture2D tex = Texture2D.whiteTexture;
    // Border thickness is at least 1 px at small scales.
    float b = Mathf.Max(1f, s);
    GUI.color = new Color(0.08f, 0.06f, 0.04f, 0.9f * alpha);
    GUI.DrawTexture(r, tex);
    Rect track = new(r.x + b, r.y + b, r.width - 2 * b, r.height - 2 * b);
    GUI.color = new Color(0.22f, 0.21f, 0.2f, alpha);
    GUI.DrawTexture(track, tex);
    Rect fillRect = new(track.x, track.y, track.width * Mathf.Clamp01(pct), track.height);
    if (fillRect.width > 0f)
    {
      GUI.color = new Color(fill.r, fill.g, fill.b, alpha);
      GUI.DrawTexture(fillRect, tex);
      // The lighter top 40% band is drawn only on bars at least 6 * s tall.
      if (fillRect.height >= 6f * s)
      {
        GUI.color = new Color(1f, 1f, 1f, 0.12f * alpha);
        GUI.DrawTexture(new Rect(fillRect.x, fillRect.y, fillRect.width, fillRect.height * 0.4f), tex);
      }
    }
    GUI.color = Color.white;
  }

  // Nine-sliced sprite; k scales the borders (0 = the whole sprite stretched).
  private static void DrawSprite(Sprite sp, Rect r, float k)
  {
    Texture tex = sp.texture;
    Rect tr = sp.textureRect;
    Vector4 b = k > 0 ? sp.border : Vector4.zero;
    // k is capped so both borders fit each axis: with 8 + 8 px vertical borders in a 10-px bar, k
    // = 10 / 16 = 0.625.
    if (k > 0) k = Mathf.Min(k, r.height / Mathf.Max(1, b.y + b.w), r.width / Mathf.Max(1, b.x + b.z));
    // u and v are slice boundaries in sprite pixels, while x and y are the matching screen edges.
    // y runs from yMax upward because texture v grows up while GUI y grows down.
    float[] u = [0, b.x, tr.width - b.z, tr.width];
    float[] v = [0, b.y, tr.height - b.w, tr.height];
    float[] x = [r.x, r.x + b.x * k, r.xMax - b.z * k, r.xMax];
    float[] y = [r.yMax, r.yMax - b.y * k, r.y + b.w * k, r.y];
    for (int ix = 0; ix < 3; ix++)
      for (int iy = 0; iy < 3; iy++)
      {
        // Slices of zero size, where a side has no border, are skipped.
        if (u[ix + 1] <= u[ix] || v[iy + 1] <= v[iy]) continue;
        GUI.DrawTextureWithTexCoords(new Rect(x[ix], y[iy + 1], x[ix + 1] - x[ix], y[iy] - y[iy + 1]), tex,
          new Rect((tr.x + u[ix]) / tex.width, (tr.y + v[iy]) / tex.height,
            (u[ix + 1] - u[ix]) / tex.width, (v[iy + 1] - v[iy]) / tex.height));
      }
  }

  // --------------- journal drawing ---------------

  // Row kinds: T title, H heading, S separator, B text with bar, K skill line with bar, W names on one line,
  // R trophy icons, E effect (muted), G boss or recipe line, V summoning cost, L text, C start of the right column.

  // Fonts: Norsebold for titles and headings, AveriaSerifLibre for the text.
  private void DrawJournal(float s, float lineH, float a)
  {
    Color tint = new(1f, 1f, 1f, a);
    // The styles are created once, on the first draw, from the overlay's _style, so they inherit
    // its wrapping and clipping settings.
    if (_titleStyle == null)
    {
      Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
      GUIStyle Styled(string font) => new(_style)
      {
        font = fonts.FirstOrDefault(f => f.name == font),
        fontStyle = FontStyle.Normal,
      };
      _titleStyle = Styled("Norsebold");
      _headStyle = Styled("Norsebold");
      _lineStyle = Styled("AveriaSerifLibre-Regular");
      _effStyle = new GUIStyle(_lineStyle) { fontStyle = FontStyle.Italic };
    }

    // Row heights by kind; unlisted kinds, including 'C', take one line, but the 'C' row is
    // skipped while drawing and never adds height.
    float RowH(char k) => k switch
    {
      'T' => 42f * s,
      'H' => 28f * s,
      'S' => 14f * s,
      'B' => lineH + 16f * s,
      'K' => lineH + 10f * s,
      'R' => 1.6f * lineH + 8f * s,
      _ => lineH,
    };
    float Height(int from, int to) => _rows.Skip(from).Take(to - from).Sum(r => RowH(r.Item1));

    // The 'C' row splits the rows into columns; without one, every row is in the left column.
    int split = _rows.FindIndex(r => r.Item1 == 'C');
    if (split < 0) split = _rows.Count;
    // Height(1, split) starts after row 0, the title, which spans both columns.
    float ColumnsH() => Mathf.Max(Height(1, split), Height(split + 1, _rows.Count));

    bool book = _bookTex != null;
    // The left column's height includes the title's.
    float contentH = Mathf.Max(RowH('T') + Height(1, split), Height(split + 1, _rows.Count));
    // Page 1's height is remembered, so page 2 keeps the same book size.
    if (_page == 0) _page1H = contentH;
    else contentH = Mathf.Max(contentH, _page1H);   // page 2 keeps the size of page 1
    // The book height grows with content but has a minimum, and the book is always 1.5 times as
    // wide as it is tall.
    float bookH = book ? Mathf.Max((contentH + lineH + 56f * s) / 0.84472656f, 436f * s / 0.6640625f) : 0f;
    // fit only shrinks everything, to 90% of the screen at most: a book needing 1200 px on a
    // 1080-px screen gives fit = 972 / 1200 = 0.81.
    float fit = book
      ? Mathf.Min(1f, 0.9f * Screen.height / bookH, 0.9f * Screen.width / (1.5f * bookH))
      : Mathf.Min(1f, 0.9f * Screen.width / (840f * s), 0.9f * Screen.height / (RowH('T') + ColumnsH() + lineH + 56f * s));
    // Every size from here on, fonts included, is scaled by fit.
    s *= fit;
    lineH *= fit;
    bookH *= fit;

    _titleStyle.fontSize = Mathf.RoundToInt(30f * s);
    _headStyle.fontSize = Mathf.RoundToInt(20f * s);
    _lineStyle.fontSize = Mathf.RoundToInt(16f * s);
    _effStyle.fontSize = Mathf.RoundToInt(13.6f * s);
    // Falls back to a bullet when the text font lacks the check mark.
    string tick = _lineStyle.font != null && _lineStyle.font.HasCharacter('✓') ? "✓" : "•";

    float colW = 380f * s, gap = 24f * s, pad = 28f * s;
    float innerW = 2f * colW + gap;
    float innerH = RowH('T') + ColumnsH() + lineH;
    Rect frame = new((Screen.width - innerW) / 2f - pad, (Screen.height - innerH) / 2f - pad,
                     innerW + 2f * pad, innerH + 2f * pad);
    if (book) frame = new Rect((Screen.width - 1.5f * bookH) / 2f, (Screen.height - bookH) / 2f, 1.5f * bookH, bookH);

    GUI.color = tint;
    if (book) GUI.DrawTexture(frame, _bookTex, ScaleMode.StretchToFill, true);
    else
    {
      Sprite bg = Spr("woodpanel_playerinventory");
      if (bg is not null)
      {
        // Uses the material of a UI Image that shows the same sprite, looked up once.
        // Graphics.DrawTexture is only valid during Repaint.
        _bgMat ??= Resources.FindObjectsOfTypeAll<Image>().FirstOrDefault(im => im.sprite == bg)?.material;
        if (_bgMat == null) DrawSprite(bg, frame, s);
        else if (Event.current.type == EventType.Repaint)
        {
          Texture tex = bg.texture;
          Rect tr = bg.textureRect;
          Vector4 border = bg.border * s;
          Rect uv = new(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
          // Graphics.DrawTexture takes borders as left, right, top, bottom, while Sprite.border is
          // (left, bottom, right, top), hence x, z, w, y.
          Graphics.DrawTexture(frame, tex, uv, (int)border.x, (int)border.z, (int)border.w, (int)border.y, tint, _bgMat);
        }
      }
      else
      {
        GUI.color = new Color(0f, 0f, 0f, 0.75f * a);
        GUI.DrawTexture(frame, Texture2D.whiteTexture);
        GUI.color = tint;
      }
    }

    float leftX = frame.x + pad;
    float top = frame.y + pad;
    float x = leftX, y = top, w = innerW;
    // In frame mode the right column starts below the title row.
    float rightX = leftX + colW + gap, rightY = top + RowH('T');
    Color? ink = null, headInk = Orange;
    Color muted = Grey;
    if (book)
    {
      // Text areas of the two book pages, as fractions of the image.
      colW = 0.44270834f * frame.width - 2f * pad - 16f * s;
      w = colW;
      leftX = frame.x + 0.042317707f * frame.width + pad;
      float pageTop = frame.y + 0.068359375f * frame.height + pad;
      x = leftX;
      y = pageTop;
      rightX = frame.x + 0.51432294f * frame.width + pad;
      rightY = pageTop;
      ink = new Color(0.231f, 0.141f, 0.071f);
      headInk = new Color(0.16f, 0.09f, 0.04f);
      muted = new Color(0.55f, 0.5f, 0.42f);
    }

    string hover = null;
    foreach ((char kind, string text, float pct, Sprite icon) in _rows)
    {
      // The column break moves the cursor without advancing y.
      if (kind == 'C') { x = rightX; y = rightY; continue; }
      float h = RowH(kind);
      switch (kind)
      {
        case 'T':
          // Text shadows are drawn only on the dark frame, not on the book.
          DrawText(new Rect(x, y, w, h), text, _titleStyle, TextAnchor.UpperCenter, a, headInk, !book);
          break;
        case 'H':
          DrawText(new Rect(x, y, w, h), text, _headStyle, TextAnchor.UpperLeft, a, headInk, !book);
          break;
        case 'S':
        {
          Sprite sep = Spr("panel_separator");
          if (sep is not null) DrawSprite(sep, new Rect(x, y + 5f * s, w, 4f * s), s);
          break;
        }
        case 'B':
          DrawText(new Rect(x, y, w, lineH), text, _lineStyle, TextAnchor.UpperLeft, a, ink, !book);
          DrawBar(new Rect(x, y + lineH, w, 10f * s), pct, Orange, tint.a, s);
          break;
        case 'K':
        {
          float tx = x;
          if (icon)
          {
            DrawSprite(icon, new Rect(x, y, lineH - 2f * s, lineH - 2f * s), 0f);
            tx += lineH + 2f * s;
          }
          // 'K' text has three tab-separated parts: name and level on the left, tier on the right,
          // and the death-loss tag right-aligned just left of the tier.
          string[] parts = text.Split('\t');
          DrawText(new Rect(tx, y, w - (tx - x), lineH), parts[0], _lineStyle, TextAnchor.UpperLeft, a, ink, !book);
          DrawText(new Rect(tx, y, w - (tx - x), lineH), parts[1], _lineStyle, TextAnchor.UpperRight, a, ink, !book);
          DrawText(new Rect(tx, y, w - (tx - x) - _lineStyle.CalcSize(new GUIContent(parts[1])).x - 8f * s, lineH),
            parts[2], _lineStyle, TextAnchor.UpperRight, a, muted, !book);
          DrawBar(new Rect(tx, y + lineH, w - (tx - x), 10f * s), pct, Orange, tint.a, s);
          break;
        }
        case 'W':
        {
          float tx = x;
          string[] names = text.Split('\t');
          for (int i = 0; i < names.Length; i++)
          {
            // Every name but the last gets a separator dot, and each next name starts after the
            // measured width plus 10 * s.
            string part = i < names.Length - 1 ? names[i] + "  ·" : names[i];
            DrawText(new Rect(tx, y, w, h), part, _lineStyle, TextAnchor.UpperLeft, a, names[i] == "???" ? muted : ink, !book);
            tx += _lineStyle.CalcSize(new GUIContent(part)).x + 10f * s;
          }
          break;
        }
        case 'R':
        {
          (Sprite, string, bool)[] cells = _iconRows[(int)pct];
          for (int i = 0; i < cells.Length; i++)
          {
            float size = 1.6f * lineH;
            Rect cell = new(x + i * (size + 4f * s), y, size, size);
            // Unowned icons are drawn darkened, while owned ones get a translucent gold square
            // behind them.
            GUI.color = cells[i].Item3 ? tint : new Color(0f, 0f, 0f, 0.55f * a);
            if (cells[i].Item3)
            {
              GUI.color = new Color(Gold.r, Gold.g, Gold.b, 0.35f * a);
              GUI.DrawTexture(new Rect(cell.x - 2f * s, cell.y - 2f * s, size + 4f * s, size + 4f * s), Texture2D.whiteTexture);
              GUI.color = tint;
            }
            if (cells[i].Item1) DrawSprite(cells[i].Item1, cell, 0f);
            // Hovering an unowned trophy shows ??? instead of its name.
            if (cell.Contains(Event.current.mousePosition)) hover = cells[i].Item3 ? cells[i].Item2 : "???";
          }
          GUI.color = tint;
          break;
        }
        case 'E':
          DrawText(new Rect(x + lineH + 2f * s, y, w - lineH - 2f * s, h), text, _effStyle, TextAnchor.UpperLeft, a, muted, !book);
          break;
        default:
        {
          // A 'G' row with pct 0 is not done yet: grey icon and muted text. Done rows get the tick
          // and gold text, or dark ink on the book.
          bool undone = kind == 'G' && pct <= 0f;
          // Leading spaces, as on recipe ingredient rows, indent the row by 16 * s and are trimmed
          // before drawing.
          float tx = x + (text.StartsWith(" ") ? 16f * s : 0f);
          if (icon)
          {
            if (undone) GUI.color = new Color(0.65f, 0.65f, 0.65f, 0.9f * a);
            DrawSprite(icon, new Rect(tx, y, lineH - 2f * s, lineH - 2f * s), 0f);
            GUI.color = tint;
            tx += lineH + 2f * s;
          }
          string[] parts = (kind == 'G' && !undone ? tick + " " + text : text).TrimStart().Split('\t');
          DrawText(new Rect(tx, y, w - (tx - x), h), parts[0], _lineStyle, TextAnchor.UpperLeft, a,
            kind != 'G' ? ink : undone ? muted : book ? ink : Gold, !book);
          // The part after the tab is drawn just after the item name, green when the player
          // carries enough and red otherwise.
          if (kind == 'V')
            DrawText(new Rect(tx + _lineStyle.CalcSize(new GUIContent(parts[0] + " ")).x, y, w, h), parts[1], _lineStyle,
              TextAnchor.UpperLeft, a,
              pct > 0f ? (book ? new Color(0.13f, 0.38f, 0.13f) : new Color(0.5f, 0.9f, 0.4f))
                       : (book ? new Color(0.6f, 0.15f, 0.1f) : new Color(1f, 0.45f, 0.4f)), !book);
          break;
        }
      }
      y += h;
      // Only the title spans the full width; rows after it use one column's width.
      if (kind == 'T') w = colW;
    }

    // Page arrows under each column.
    _prevArrow = _nextArrow = Rect.zero;
    // The arrows sit one line above the bottom margin of the page or frame.
    float arrowY = (book ? frame.y + 0.91308594f * frame.height : frame.yMax) - pad - lineH;
    float leftMid = leftX + colW / 2f, rightMid = rightX + colW / 2f;
    float arrowW = 40f * s, labelW = 70f * s, space = 4f * s;
    float groupW = arrowW + space + labelW;
    bool triangles = _lineStyle.font != null && _lineStyle.font.HasCharacter('◄') && _lineStyle.font.HasCharacter('►');
    Vector2 mouse = Event.current.mousePosition;
    int fontSize = _lineStyle.fontSize;
    // The page labels use a larger 22 * s font, which is restored after the arrows.
    _lineStyle.fontSize = Mathf.RoundToInt(22f * s);
    string pageLabel = $"{_page + 1} / {PageCount}";
    // _prevArrow stays Rect.zero on page 1 and _nextArrow on the last page, so Update finds no
    // click target there.
    if (_page > 0)
    {
      // Arrow, gap and label form one group centered under each column.
      _prevArrow = new Rect(leftMid - groupW / 2f, arrowY, arrowW, pad);
      DrawText(_prevArrow, triangles ? "◄" : "<", _lineStyle, TextAnchor.MiddleCenter, a,
        _prevArrow.Contains(mouse) ? Orange : ink, !book);
      DrawText(new Rect(_prevArrow.xMax + space, arrowY, labelW, pad), pageLabel, _lineStyle, TextAnchor.MiddleLeft, a, ink, !book);
    }
    if (_page < PageCount - 1)
    {
      DrawText(new Rect(rightMid - groupW / 2f, arrowY, labelW, pad), pageLabel, _lineStyle, TextAnchor.MiddleRight, a, ink, !book);
      _nextArrow = new Rect(rightMid - groupW / 2f + labelW + space, arrowY, arrowW, pad);
      DrawText(_nextArrow, triangles ? "►" : ">", _lineStyle, TextAnchor.MiddleCenter, a,
        _nextArrow.Contains(mouse) ? Orange : ink, !book);
    }
    _lineStyle.fontSize = fontSize;

    // Trophy name under the mouse.
    if (hover != null)
    {
      Vector2 size = _lineStyle.CalcSize(new GUIContent(hover));
      // The tooltip sits 14 * s below and right of the mouse and is pushed left to stay within the
      // screen width.
      Rect tip = new(Mathf.Min(mouse.x + 14f * s, Screen.width - size.x - 10f * s), mouse.y + 14f * s,
                     size.x + 10f * s, size.y + 4f * s);
      GUI.color = new Color(0f, 0f, 0f, 0.85f * a);
      GUI.DrawTexture(tip, Texture2D.whiteTexture);
      GUI.color = tint;
      DrawText(tip, hover, _lineStyle, TextAnchor.MiddleCenter, a, Color.white, false);
    }
    // Resets the global GUI tint so later GUI drawing is not tinted.
    GUI.color = Color.white;
  }
}
