/*
 * The two calls Plugin makes that the real Lib.Harmony lacks, written on top of it.
 */
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Lib.Harmony merges the [HarmonyPatch] attributes stacked on one method into a single
        // target, so each attribute is applied here as a target of its own, with the method's
        // [HarmonyPrefix] or [HarmonyPostfix] kind.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            foreach (MethodInfo method in type.GetMethods(AccessTools.all))
                foreach (HarmonyPatch patch in method.GetCustomAttributes<HarmonyPatch>())
                {
                    MethodInfo target = AccessTools.Method(patch.info.declaringType, patch.info.methodName, patch.info.argumentTypes);
                    HarmonyMethod hook = new HarmonyMethod(method);
                    bool post = method.IsDefined(typeof(HarmonyPostfix));
                    harmony.Patch(target, prefix: post ? null : hook, postfix: post ? hook : null);
                }
        }

        // Removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
