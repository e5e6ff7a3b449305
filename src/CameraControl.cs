/*
 * Harmony patches that hold back player, camera and cursor input while Plugin.Instance has Open or
 * TerrainCameraMode set, and pass death points to the plugin. Each prefix returns true to let the
 * game's method run, or sets __result and returns false to skip it. A null Plugin.Instance leaves
 * every patched method untouched.
 */
using HarmonyLib;
using UnityEngine;
namespace VikingAllfather; 
[HarmonyPatch(typeof(PlayerController), "TakeInput")]internal static class InputPatch{static bool Prefix(ref bool __result){if(Plugin.Instance?.Open!=true&&Plugin.Instance?.TerrainCameraMode!=true)return true;__result=false;return false;}}
/// <summary>
/// In terrain camera mode with the panel closed, attack and block buttons read as not pressed; the
/// Console button is swallowed only on frames the plugin claims that key.
/// </summary>
[HarmonyPatch(typeof(ZInput), "GetButtonDown")]internal static class ConsoleHotkeyPatch{static bool Prefix(string name,ref bool __result){if((Plugin.Instance?.TerrainCameraMode??false)&&!Plugin.Instance.Open&&(name=="Attack"||name=="Block"||name=="SecondaryAttack")){__result=false;return false;}if(name!="Console"||Plugin.Instance?.UsesConsoleKeyThisFrame!=true)return true;__result=false;return false;}}
[HarmonyPatch(typeof(PlayerProfile),"SetDeathPoint")]internal static class DeathPatch{static void Postfix(PlayerProfile __instance,Vector3 __0)=>Plugin.Instance?.RecordDeath(__instance,__0);}
/// <summary>
/// By precedence the check is (neither flag set) or not local, so only the local player's input is
/// blocked.
/// </summary>
[HarmonyPatch(typeof(Player), "TakeInput")]internal static class PlayerInputPatch{static bool Prefix(Player __instance,ref bool __result){if(Plugin.Instance?.Open!=true&&Plugin.Instance?.TerrainCameraMode!=true||!Plugin.Instance.Local(__instance))return true;__result=false;return false;}}
[HarmonyPatch(typeof(GameCamera), "UpdateFreeFly")]internal static class CameraInputPatch{static bool Prefix()=>Plugin.Instance?.Open!=true;}
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]internal static class CursorPatch{static bool Prefix(){if(Plugin.Instance?.Open!=true)return true;Plugin.Instance.UnlockCursor();return false;}}
