// Stand-in for the two calls of the loader's Harmony fork that Lib.Harmony lacks; both hand on to
// the real Lib.Harmony package.
using System;

namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        /// <summary>Applies every patch declared in one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
