/*
 * Draws the on-screen overlay on each repaint. It animates the skill-gain bars held in the shared
 * Popups list, fades and periodically rebuilds the journal, and shows the corner list of top
 * skills, rebuilt every ListRefresh seconds. OnGUI draws only when there is a local player, a
 * visible HUD and no open menu. It places the bars according to the BarPos mode, and any exception
 * sets _broken, which makes every later OnGUI call return at once. DrawText draws a one-pixel
 * black shadow under a colored label. MapRect and ScreenRect turn the small minimap's
 * RectTransform into GUI coordinates for the under-minimap mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

using static Skills;

namespace ValGazette;

public partial class ValGazettePlugin
{
  private void OnGUI()
  {
    if (_broken) return;
    Player player = Player.m_localPlayer;
    // Nothing is drawn without a local player and HUD, while the player has hidden the HUD, or
    // while the pause menu is visible.
    if (!player || !Hud.instance || Hud.IsUserHidden() || Menu.IsVisible()) return;
    // Repaint events only.
    if (Event.current.type != EventType.Repaint) return;
    try
    {
      // Created on first use because GUI.skin can only be read inside OnGUI. It also serves as the
      // base style from which DrawJournal builds its own fonts.
      _style ??= new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };

      float s = _scale.Value;   // the bars and the list share the scale
      _style.fontSize = Mathf.RoundToInt(16f * s);
      float lineH = 24f * s;
      float width = 260f * s;   // width of the list

      if (_showBars.Value)
      {
        // Expired bars fade out and the others slide into their place.
      float dt = Time.unscaledDeltaTime;
      float now = Time.unscaledTime;
      // A popup is removed only once it has expired and its fade-out has reached zero alpha, so a
      // visible bar is never cut off.
      Popups.RemoveAll(p => now > p.Expire && p.Alpha <= 0f);

      float bw = _barLength.Value * s;
      float bh = _barHeight.Value * s;
      // Centers the bar on the X fraction and clamps it to the screen: on a 1920-px screen with X
      // 0.5 and bw 260, left = 960 - 130 = 830.
      float left = Mathf.Clamp(Screen.width * _popupX.Value - bw / 2f, 0f, Screen.width - bw);
      float y = Screen.height * _popupY.Value;
      float step = 1f, stagger = 0f;
      if (_barPos.Value == BarPos.SousMinimap)
      {
        // When the minimap is hidden, MapRect returns null and the free X/Y position stays in use.
        if (MapRect() is Rect r) { left = r.x; bw = r.width; y = r.yMax + 4f * s; }
      }
      if (_barPos.Value == BarPos.BasCentre)
      {
        // Only unexpired bars take a slot; fading bars are still drawn but not counted. n is at
        // least 1, so the divisions below stay defined.
        int n = Math.Max(1, Popups.FindAll(p => now <= p.Expire).Count);   // barres actives
        float gap = 16f * s;
        if (n * bw + (n - 1) * gap > Screen.width) gap = Mathf.Max(0f, (Screen.width - n * bw) / Math.Max(1, n - 1));
        // Example on a 1280-px screen with 3 bars of 520 px: 1560 + 32 > 1280, so gap = max(0,
        // (1280 - 1560) / 2) = 0. The row is still too wide, so bw = 1280 / 3 ≈ 426.7.
        if (n * bw + (n - 1) * gap > Screen.width) { bw = (float)Screen.width / n; gap = 0f; }   // trop de barres ou de largeur
        stagger = bw + gap;                                       // barres côte à côte, avec un espace
        left = (Screen.width - (n * bw + (n - 1) * gap)) / 2f;    // ensemble des barres toujours centré et dans l'écran
        // y is the top of the text line and the bar sits one lineH below it, so the bar's bottom
        // edge ends exactly _bottomOffset * s above the screen bottom.
        y = Screen.height - _bottomOffset.Value * s - bh - lineH;
        step = 0f;                                                // barres sur une seule ligne
      }
      foreach (Popup p in Popups)
      {
        bool active = now <= p.Expire;
        // Fades in or out over 0.25 s, since each frame moves alpha by dt / 0.25.
        p.Alpha = Mathf.MoveTowards(p.Alpha, active ? 1f : 0f, dt / 0.25f);
        // Wrap makes Disp animate to full first. Once it gets there, this line resets Disp to 0,
        // and the bar then animates up to the new Pct.
        if (p.Wrap && p.Disp >= 1f) { p.Wrap = false; p.Disp = 0f; }   // full after a level up: restart from 0
        p.Disp = Mathf.MoveTowards(p.Disp, p.Wrap ? 1f : p.Pct, dt / 0.3f);
        // After the first frame, the position eases toward its slot by 1 - e^(-15 dt), which
        // closes about 22% of the distance per 60-fps frame at any frame rate.
        if (float.IsNaN(p.Y)) p.Y = y;   // new bar: born in place, without travel
        else p.Y = Mathf.Lerp(p.Y, y, 1f - Mathf.Exp(-dt * 15f));
        // Expired bars do not advance the slot, so the next active bar is placed where they are
        // fading.
        if (active) { y += step * (lineH + 16f * s); left += stagger; }

        float oy = p.Y + (1f - p.Alpha) * 12f * s;    // small drop while fading
        // For an active bar, left was already advanced above, so the stagger is subtracted back to
        // get this bar's own x.
        float ox = left - (active ? stagger : 0f);
        DrawText(new Rect(ox, oy, bw, lineH), p.Text, _style, TextAnchor.UpperCenter, p.Alpha, p.Milestone ? Gold : null);
        DrawBar(new Rect(ox, oy + lineH, bw, bh), p.Disp, p.Milestone ? Gold : new Color(0.5f, 0.8f, 0.3f), p.Alpha, s);
      }
      }

      // The journal fades over 0.2 s and keeps being drawn until alpha reaches 0, so closing it
      // still shows the fade.
      _journalAlpha = Mathf.MoveTowards(_journalAlpha, _journalVisible ? 1f : 0f, Time.unscaledDeltaTime / 0.2f);
      if (_journalVisible && Time.unscaledTime >= _nextJournalRefresh)
      {
        // Rows are rebuilt at most once per second; SetJournal and SetPage set _nextJournalRefresh
        // to 0 to force a rebuild on the next repaint.
        _nextJournalRefresh = Time.unscaledTime + 1f;
        RefreshJournal(player);
      }
      if (_journalAlpha > 0f) DrawJournal(_journalScale.Value, 24f * _journalScale.Value, _journalAlpha);

      if (_showList.Value && _listVisible)
      {
        if (Time.unscaledTime >= _nextListRefresh)
        {
          _nextListRefresh = Time.unscaledTime + ListRefresh;
          RefreshList(player.GetSkills());
        }
        // Returns from OnGUI with nothing drawn; the list is the last thing drawn here.
        if (_listLines == 0) return;
        float lh = lineH * _listLines;
        Corner corner = _corner.Value;
        float pad = 12f * s;
        bool right = corner is Corner.TopRight or Corner.BottomRight;
        bool bottom = corner is Corner.BottomLeft or Corner.BottomRight;
        // Bottom corners keep an extra 80 * s margin: on a 1080-px screen with 6 lines at scale 1,
        // lh = 144 and y = 1080 - 144 - 12 - 80 = 844.
        Rect listRect = new(right ? Screen.width - width - pad : pad,
                             bottom ? Screen.height - lh - pad - 80f * s : pad, width, lh);
        DrawText(listRect, _listText, _style, right ? TextAnchor.UpperRight : TextAnchor.UpperLeft);
      }
    }
    catch (Exception e)
    {
      // From here on the overlay stays off, and the error is logged once in the player's language.
      _broken = true;
      Logger.LogError(T("Affichage désactivé après une erreur : " + e.Message, "Display disabled after an error: " + e.Message));
    }
  }

  // ---------------- helpers ----------------

  private void RefreshList(Skills skills)
  {
    // Skills with neither a level nor progress are dropped, the rest sorted highest level first
    // and cut to the configured count, one line each.
    List<Skill> list = skills.GetSkillList();
    list.RemoveAll(k => k.m_level < 1f && k.m_accumulator <= 0f);
    // List.Sort is not stable, so skills at the same level may swap places between refreshes.
    list.Sort((a, b) => b.m_level.CompareTo(a.m_level));
    int count = Math.Min(_listCount.Value, list.Count);
    StringBuilder sb = new();
    for (int i = 0; i < count; i++)
      sb.Append(i > 0 ? "\n" : "").Append(Line(SkillName(list[i].m_info.m_skill), list[i]));
    _listText = sb.ToString();
    // OnGUI sizes the list rectangle from this count, and a count of 0 means nothing is drawn.
    _listLines = count;
  }

  private static void DrawText(Rect r, string text, GUIStyle style, TextAnchor anchor, float alpha = 1f,
                               Color? color = null, bool shadow = true)
  {
    // Alignment and text color are written into the shared style on every call, so no caller
    // depends on values left by an earlier one.
    style.alignment = anchor;
    if (shadow)
    {
      style.normal.textColor = new Color(0f, 0f, 0f, alpha);
      GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, style);
    }
    // Without a color the text is a pale cream; the shadow uses the same alpha, so both fade
    // together.
    Color c = color ?? new Color(1f, 0.9f, 0.6f);
    style.normal.textColor = new Color(c.r, c.g, c.b, alpha);
    GUI.Label(r, text, style);
  }

  // Screen rect of the small minimap when it is shown (mode "sous minimap").
  private static Rect? MapRect()
  {
    Minimap map = Minimap.instance;
    // Returns null when there is no minimap or its small view is not active in the hierarchy.
    if (!map || !map.m_smallRoot.activeInHierarchy) return null;
    return ScreenRect(map.m_mapImageSmall.rectTransform);
  }

  // RectTransform -> screen rect in GUI coordinates, for overlay and camera canvases.
  private static Rect ScreenRect(RectTransform rt)
  {
    // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indices 0 and 2 are
    // opposite corners.
    rt.GetWorldCorners(Corners);
    Canvas canvas = rt.GetComponentInParent<Canvas>()?.rootCanvas;
    if (canvas == null) return new Rect(0f, Screen.height * 0.82f, 0f, 0f);   // safety net
    // Overlay canvases map world positions straight to screen and take a null camera; other render
    // modes need the canvas camera.
    Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
    Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
    Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
    // Screen points have y up from the bottom while GUI y grows downward, so the top edge is
    // Screen.height minus the top corner's y.
    return new Rect(a.x, Screen.height - b.y, b.x - a.x, b.y - a.y);
  }

  /// <summary>
  /// Reused buffer for GetWorldCorners, so no array is allocated per frame.
  /// </summary>
  private static readonly Vector3[] Corners = new Vector3[4];
  /// <summary>
  /// Filled by FindBarSprites on first use and shared by every DrawBar call.
  /// </summary>
  private static Sprite _barFillSpr, _barBgSpr;
  private static Color _barBgCol;
}
