// Stand-in for the mod loader's Harmony fork: its PatchAll(Type) form, done by the real Lib.Harmony.
using System;

namespace HarmonyLib;

public static class HarmonyForkBridge
{
    /// <summary>Applies the patch methods of that one class.</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
