/*
 * Two Harmony patches carry out the blocking that Plugin decides: a postfix on the game's
 * input-state update marks the keyboard as taken by typing, and a prefix on Unity's three key
 * queries answers false for keyboard keys. Both act only while Plugin.Blocking is set, and the key
 * filter stands aside while another field of the game has focus.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PocketCalc
{
    // Keeps the game from acting on keys while the calculator is open.
    public static class Patches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VFInput), "UpdateGameStates")]
        static void BlockGame()
        {
            if (UIRoot.instance == null) { return; }
            Plugin.OtherFieldFocused = VFInput.inputing;
            if (!Plugin.Blocking) { return; }
            VFInput.inputing = true;
            // Drop any UI selection so the game's own controls do not take the keys.
            EventSystem es = EventSystem.current;
            if (!Plugin.OtherFieldFocused && es != null && es.currentSelectedGameObject != null) { es.SetSelectedGameObject(null); }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Input), "GetKey", typeof(KeyCode))]
        [HarmonyPatch(typeof(Input), "GetKeyDown", typeof(KeyCode))]
        [HarmonyPatch(typeof(Input), "GetKeyUp", typeof(KeyCode))]
        static bool FilterKey(KeyCode key, ref bool __result)
        {
            if (!Plugin.Blocking || Plugin.PassThrough || Plugin.OtherFieldFocused) { return true; }  // what PassThrough is for: our own polling has to read through what it blocks
            if (!Plugin.IsBlocked(key)) { return true; }  // modifiers, mouse and joystick buttons stay live
            // Returning false skips the original query, so the key reads as up.
            __result = false;
            return false;
        }

    }
}
