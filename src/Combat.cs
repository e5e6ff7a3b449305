/*
 * Prefixes hand each HitData by reference to the plugin's outgoing and incoming handlers before
 * the game applies it. CombatRules holds clamped arithmetic where NaN or infinity falls back to a
 * default.
 */
using System;
using HarmonyLib;
using UnityEngine;
namespace VikingAllfather; 
[HarmonyPatch(typeof(Character), "Damage")]internal static class CombatOutgoingPatch{static void Prefix(Character __instance,ref HitData hit)=>Plugin.Instance?.OutgoingCombat(__instance,ref hit);}
[HarmonyPatch(typeof(Character), "RPC_Damage")]internal static class CombatIncomingPatch{static void Prefix(Character __instance,ref HitData hit)=>Plugin.Instance?.IncomingCombat(__instance,ref hit);}
internal static class CombatRules{
internal static float Bounded(float value,float min,float max,float fallback)=>float.IsNaN(value)||float.IsInfinity(value)?fallback:Math.Max(min,Math.Min(max,value));
/// <summary>
/// A chance of 100 or more always crits; otherwise the roll must fall below chance/100, e.g. chance
/// 25, roll 0.2 crits. A NaN roll becomes 1 and never crits.
/// </summary>
internal static bool Critical(float chance,float roll)=>Bounded(chance,0,100,0)>=100||Bounded(roll,0,1,1)<Bounded(chance,0,100,0)/100;
/// <summary>
/// E.g. damage 3 with a critical scale of 2 gives 6.
/// </summary>
internal static float Multiplier(float damage,bool critical,float criticalScale)=>Bounded(damage,1,100,1)*(critical?Bounded(criticalScale,1,10,1):1);
internal static float Incoming(float percent)=>1-Bounded(percent,0,100,0)/100;
}
