// The one extension that Awake calls and Lib.Harmony lacks: PatchAll on a single patch class, handed
// on to Harmony's own class processor.
using System;

namespace HarmonyLib;

public static class HarmonyExtensions
{
  public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
