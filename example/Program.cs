// The start: builds the stand-in world, loads the plugin as the loader does, then plays a short
// session and prints, after each step, the text drawn and the sounds and effects played.
using System;
using Out = System.Console;
using System.Linq;
using Example;
using UnityEngine;
using static Skills;

World w = World.Build(args.Contains("French"));
w.Load();

void Step(string title, Action act = null, KeyCode[] keys = null, int[] buttons = null)
{
  Engine.Frame(0.1f, keys, buttons, act);
  Out.WriteLine($"== {title}");
  // Texts are drawn over a black shadow, which is left out.
  foreach (Draw d in Engine.Draws.Where(d => !string.IsNullOrEmpty(d.Text) && d.Color is not { r: 0, g: 0, b: 0 }))
    Out.WriteLine($"  {d.Rect} {d.Color}  {d.Text.Replace("\n", " | ")}");
  int textures = Engine.Draws.Count(d => d.Texture != null);
  if (textures > 0) Out.WriteLine($"  ({textures} textures drawn)");
  foreach (string p in Engine.Played) Out.WriteLine($"  played: {p}");
}

Out.WriteLine($"Loaded: {w.Plugin.Config.Entries.Count} settings in \"{w.Plugin.Config.Entries[0].Section}\"");
Step("start: the skill list");
Step("a gain in Run", () => w.Skills.RaiseSkill(SkillType.Run, 3f));
Step("a level-up in Woodcutting", () => w.Skills.RaiseSkill(SkillType.WoodCutting, 13f));
Step("a gain in Jump", () => w.Skills.RaiseSkill(SkillType.Jump, 2f));
Step("Jump reaches 10: a milestone", () => w.Skills.RaiseSkill(SkillType.Jump, 4f));
Step("K hides the list", keys: [KeyCode.K]);
Step("K shows it again", keys: [KeyCode.K]);
Step("J opens the journal", keys: [KeyCode.J]);
Step("Right arrow: page 2", keys: [KeyCode.RightArrow]);
Draw arrow = Engine.Draws.Last(d => d.Text is "◄" or "<");
Step("a click on the page arrow: page 1",
  () => Input.mousePosition = new Vector3(arrow.Rect.x + arrow.Rect.width / 2, Screen.height - arrow.Rect.y - arrow.Rect.height / 2, 0),
  buttons: [0]);
Step("Esc closes the journal", keys: [KeyCode.Escape]);
Out.WriteLine($"Menu open: {Menu.IsVisible()}");
