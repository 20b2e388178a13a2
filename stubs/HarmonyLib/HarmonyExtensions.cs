// Stands in for the Harmony calls the plug-in makes that Lib.Harmony 2.4.3 lacks: PatchAll(Type) and UnpatchSelf().
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Patches the [HarmonyPatch] methods of one class; nothing nested in it.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        // Removes every patch this Harmony instance (its id) made.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
