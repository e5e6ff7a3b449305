/*
 * Local-player patches: Weight fixes carry capacity at 1000000, and NoFall resets the peak air
 * altitude to the current height on every ground-contact update.
 */
using HarmonyLib; using UnityEngine;
namespace VikingAllfather; 
[HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]internal static class WeightPatch{static void Postfix(Player __instance,ref float __result){if(Plugin.Instance?.Weight==true&&Plugin.Instance.Local(__instance))__result=1000000f;}}
[HarmonyPatch(typeof(Character), "UpdateGroundContact")]internal static class FallPatch{static void Prefix(Character __instance){if(Plugin.Instance?.NoFall==true&&__instance==Player.m_localPlayer)AccessTools.Field(typeof(Character),"m_maxAirAltitude")?.SetValue(__instance,__instance.transform.position.y);}}
