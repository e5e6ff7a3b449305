/*
 * Local-player patches that let FreeCraft, FreeBuild and IgnoreStation work apart from each other.
 * FreeCraft waives ingredients and stops knowledge being recorded; IgnoreStation waives the
 * crafting-station check; FreeBuild keeps its no-cost state away from crafting paths by swapping
 * in Plugin.Instance.OriginalNoCost.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace VikingAllfather; 
/// <summary>
/// Discovery checks and recipes whose DLC is missing still run the game's check; otherwise only the
/// station requirement decides, which StationPatch can also waive.
/// </summary>
[HarmonyPatch(typeof(Player),nameof(Player.HaveRequirements),new[]{typeof(Recipe),typeof(bool),typeof(int),typeof(int)})]internal static class RecipePatch{static bool Prefix(Player __instance,Recipe recipe,bool discover,int qualityLevel,ref bool __result){if(Plugin.Instance?.FreeCraft!=true||!Plugin.Instance.Local(__instance)||discover)return true;var dlc=recipe?.m_item?.m_itemData?.m_shared?.m_dlc;if(!string.IsNullOrEmpty(dlc)&&!DLCMan.instance.IsDLCInstalled(dlc))return true;__result=__instance.RequiredCraftingStation(recipe,qualityLevel,true);return false;}}
[HarmonyPatch(typeof(Player),"RequiredCraftingStation")]internal static class StationPatch{static bool Prefix(Player __instance,ref bool __result){if(Plugin.Instance?.IgnoreStation!=true||!Plugin.Instance.Local(__instance))return true;__result=true;return false;}}
[HarmonyPatch(typeof(Player),"ConsumeResources")]internal static class ResourcePatch{static bool Prefix(Player __instance,int qualityLevel)=>Plugin.Instance==null||!Plugin.Instance.Local(__instance)||!Rules.SkipResourceConsumption(qualityLevel,Plugin.Instance.FreeCraft,Plugin.Instance.FreeBuild);}
/// <summary>
/// While FreeBuild is on, crafting sees the no-cost state saved in OriginalNoCost rather than the
/// current one.
/// </summary>
[HarmonyPatch(typeof(Player),"NoCostCheat")]internal static class BuildCraftSeparationPatch{static void Postfix(Player __instance,ref bool __result){if(Plugin.Instance?.FreeBuild==true&&Plugin.Instance.Local(__instance))__result=Plugin.Instance.OriginalNoCost;}}
/// <summary>
/// Harmony patches all four AddKnown methods; skipping them under FreeCraft keeps free crafting
/// from unlocking recipes, pieces, items or stations.
/// </summary>
[HarmonyPatch]internal static class CreativeKnowledgePatch{static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods(){foreach(var name in new[]{"AddKnownRecipe","AddKnownPiece","AddKnownItem","AddKnownStation"})yield return AccessTools.Method(typeof(Player),name);}static bool Prefix(Player __instance)=>Plugin.Instance?.FreeCraft!=true||!Plugin.Instance.Local(__instance);}
/// <summary>
/// __state stays null when nothing is swapped, so the finalizer restores m_noPlacementCost only
/// after a swap, and does so even if the game's method throws.
/// </summary>
[HarmonyPatch(typeof(Player),"GetAvailableRecipes")]internal static class CraftDiscoverySeparationPatch{static readonly System.Reflection.FieldInfo Placement=AccessTools.Field(typeof(Player),"m_noPlacementCost");static void Prefix(Player __instance,out bool? __state){__state=null;if(Plugin.Instance?.FreeBuild!=true||!Plugin.Instance.Local(__instance))return;__state=(bool)Placement.GetValue(__instance);Placement.SetValue(__instance,Plugin.Instance.OriginalNoCost);}static void Finalizer(Player __instance,bool? __state){if(__state.HasValue)Placement.SetValue(__instance,__state.Value);}}
/// <summary>
/// With no matching item found, the first resource whose upgrader flag matches the current station
/// is offered as a quality 1 clone; no station counts as non-upgrader.
/// </summary>
[HarmonyPatch(typeof(Player),"GetFirstRequiredItem")]internal static class SingleIngredientPatch{static void Postfix(Player __instance,Recipe recipe,ref int amount,ref int extraAmount,ref ItemDrop.ItemData __result){if(Plugin.Instance?.FreeCraft!=true||!Plugin.Instance.Local(__instance))return;amount=0;if(__result!=null)return;var station=__instance.GetCurrentCraftingStation();var req=recipe.m_resources.FirstOrDefault(r=>r.m_resItem&&(station&&station.m_upgrader)==r.m_upgraderResource);if(req==null)return;__result=req.m_resItem.m_itemData.Clone();__result.m_quality=1;extraAmount=req.m_extraAmountOnlyOneIngredient;}}
/// <summary>
/// Runs without a local-player check.
/// </summary>
[HarmonyPatch(typeof(InventoryGui),"UpdateCraftingPanel")]internal static class StationUpgradeTabPatch{static void Postfix(InventoryGui __instance){if(Plugin.Instance?.IgnoreStation!=true) return;var tab=AccessTools.Field(typeof(InventoryGui),"m_tabUpgrade").GetValue(__instance) as Component;if(tab)tab.gameObject.SetActive(true);}}
[HarmonyPatch(typeof(InventoryGui),"UpdateRecipe")]internal static class CraftStationUiPatch{
static readonly System.Reflection.FieldInfo Selected=AccessTools.Field(typeof(InventoryGui),"m_selectedRecipe");
static readonly System.Reflection.PropertyInfo Recipe=AccessTools.Property(Selected.FieldType,"Recipe");
static readonly System.Reflection.PropertyInfo Item=AccessTools.Property(Selected.FieldType,"ItemData");
/// <summary>
/// Quality is the selected item's quality plus one, or 1 for a new craft; e.g. quality 2 with max 4
/// gives 3, which is allowed. An upgrader station allows any quality. Multi-craft applies only to
/// new items, and HaveRequirements passes back through RecipePatch.
/// </summary>
static void Postfix(InventoryGui __instance,Player player,bool ___m_touchMultiCrafting){if(Plugin.Instance?.IgnoreStation!=true||!Plugin.Instance.Local(player))return;var selected=Selected.GetValue(__instance);var recipe=(Recipe)Recipe.GetValue(selected);if(!recipe)return;var item=(ItemDrop.ItemData)Item.GetValue(selected);var quality=item==null?1:item.m_quality+1;var station=player.GetCurrentCraftingStation();bool qualityAllowed=quality<=recipe.m_item.m_itemData.m_shared.m_maxQuality||(station&&station.m_upgrader);bool multi=item==null&&((ZInput.GetButton("AltPlace")||ZInput.GetButton("JoyLStick"))|| ___m_touchMultiCrafting);__instance.m_craftButton.interactable=qualityAllowed&&player.HaveRequirements(recipe,false,quality,multi?__instance.m_multiCraftAmount:1);}}
