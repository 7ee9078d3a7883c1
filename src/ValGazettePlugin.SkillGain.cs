using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static Skills;

namespace ValGazette;

public partial class ValGazettePlugin
{
  private enum Corner { TopLeft, TopRight, BottomLeft, BottomRight }
  private enum BarPos { Libre, SousMinimap, BasCentre }

  [HarmonyPatch(typeof(Skills), "RaiseSkill")]
  private static class RaiseSkillPatch
  {
    private static bool _patchFailed;
    private static void Postfix(Skills __instance, SkillType skillType)
      {
        try
        {
          Player player = Player.m_localPlayer;
          // Only the local player's own Skills instance makes a bar.
          if (!player || skillType == SkillType.None || player.GetSkills() != __instance)
            return;

          Skill sk = __instance.GetSkill(skillType);

          Popup found = Popups.Find(p => p.Type == skillType);
          if (found == null)
          {
            // Too many bars at once: the oldest active one fades out.
            if (Popups.FindAll(p => p.Expire > Time.unscaledTime).Count >= MaxPopups)
              Popups.Find(p => p.Expire > Time.unscaledTime).Expire = 0f;   // fades out instead of vanishing
            Popups.Add(found = new Popup { Type = skillType, Level = (int)sk.m_level, Disp = sk.GetLevelPercentage() });
          }
          else if ((int)sk.m_level > found.Level)
          {
            found.Wrap = true;   // new level: the bar refills from 0
            found.Level = (int)sk.m_level;
          }

          // Milestone: a level reached upward onto a multiple of 10, with the store's buy sound.
          int lv = (int)sk.m_level;
          // Not a milestone on the first gain seen this session, since there is no earlier level
          // to compare with.
          if (LastLevel.TryGetValue(skillType, out int prev) && lv > prev && lv % 10 == 0)
          {
            // Once set, the milestone flag stays on this popup for its whole life.
            found.Milestone = true;
            if (StoreGui.instance)
              StoreGui.instance.m_buyEffects.Create(player.transform.position, Quaternion.identity);
          }

          LastLevel[skillType] = lv;

          found.Text = found.Milestone ? $"{SkillName(skillType)} {lv} - {T("Palier !", "Milestone!")}" : Line(SkillName(skillType), sk);
          found.Pct = sk.GetLevelPercentage();
          // A milestone bar stays twice as long.
          found.Expire = Time.unscaledTime + _popupSeconds.Value * (found.Milestone ? 2f : 1f);
        }
        // An exception escaping the postfix would break skill gains: log it once, then stay silent.
        catch (Exception e)
        {
          if (_patchFailed) return;
          _patchFailed = true;
          Debug.LogError("[ValGazette] RaiseSkill : " + e.Message);
        }
      }
  }
}
