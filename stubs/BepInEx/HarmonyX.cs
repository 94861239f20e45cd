// Stand-in for the one HarmonyX call the loader's Harmony has and Lib.Harmony lacks:
// Harmony.PatchAll(Type) applies the patch methods of that one class.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
