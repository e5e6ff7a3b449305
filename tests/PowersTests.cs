/*
 * Each test starts a fresh game, opens the Powers tab and clicks the named toggles. It then checks
 * the effect on the local player through the example's engine, crafting and building. It covers
 * the player powers and their reset, free crafting, free building, ignoring stations, leaving
 * other players on normal rules, and keeping the build flag after a failing recipe listing.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingAllfather.Example;
using Xunit;
using static VikingAllfather.Tests.Host;
namespace VikingAllfather.Tests
{
    public class PowersTests
    {
        /// <summary>
        /// Clicks each label once, so every named power is switched on.
        /// </summary>
        private static Player Switch(params string[] powers) { Player player = Start(); Open("Powers"); foreach (string power in powers) Click(power); return player; }
        private static List<Recipe> Known() { List<Recipe> known = new List<Recipe>(); Player.m_localPlayer.GetAvailableRecipes(ref known); return known; }
        [Fact]
        public void PlayerPowersAndReset()
        {
            Player player = Switch("God mode", "Ghost mode", "Flight", "Unlimited stamina", "Unlimited eitr", "Maintain durability", "Unlimited carry capacity", "No fall damage"); ItemDrop.ItemData club = player.GetInventory().GetItem("Club");
            // With god mode on the troll's attack fails. Flight shows as debug flying, and carry
            // weight reads 1000000.
            Assert.False(World.Creature.Attack(player, 10f)); Assert.True(player.IsDebugFlying()); Assert.Equal(1000000f, player.GetMaxCarryWeight());
            // Ghost mode is switched off, then the player takes a hit, a fall from altitude 20 and
            // drained values, followed by one frame.
            Click("Ghost mode"); World.Creature.Attack(player, 10f); player.m_maxAirAltitude = 20f; player.m_stamina = player.m_eitr = club.m_durability = 1f; Frame();
            // God mode and no fall damage keep health at 100, and the per-frame refills bring
            // stamina, eitr and durability back to 100.
            Assert.Equal(new[] { 100f, 100f, 100f, 100f }, new[] { player.GetHealth(), player.m_stamina, player.m_eitr, club.m_durability });
            Click("Reset powers"); Assert.Equal(0, Plugin.Instance.SharedPowerMask()); Assert.Equal(300f, player.GetMaxCarryWeight());
            World.Creature.Attack(player, 10f); player.m_maxAirAltitude = 20f; player.m_stamina = club.m_durability = 1f; Frame();
            // After the reset the hit and the fall both count, leaving health at 10, and nothing
            // is refilled.
            Assert.Equal(new[] { 10f, 1f, 1f }, new[] { player.GetHealth(), player.m_stamina, club.m_durability });
        }
        [Fact]
        public void FreeCrafting()
        {
            // Free crafting still needs a station, so the club is refused until the workbench is
            // set.
            Player player = Switch("Free crafting"); Assert.False(Craft("Club")); player.SetCraftingStation(World.Workbench);
            // The helmet stays refused while the club and the station-free stew succeed.
            Assert.True(Craft("Club")); Assert.False(Craft("Helmet")); Assert.True(Craft("Stew")); Assert.Equal(2, Count("Stew"));
            // Crafting takes no wood, so 10 stays 10.
            Give("Wood", 10); Assert.True(Craft("Club")); Assert.Equal(10, Count("Wood")); Assert.Equal(3, Count("Club")); Assert.Empty(Known());
            // Switching the power off brings back normal rules, and one wood makes the club recipe
            // available.
            Click("Free crafting"); player.SetCraftingStation(World.Workbench); Give("Wood", 1); Assert.Contains(Recipe("Club"), Known());
        }
        [Fact]
        public void FreeBuilding()
        {
            Player player = Switch("Free building"); Piece wall = ObjectDB.instance.m_pieces[0];
            // Free building places the wall with no wood but leaves crafting untouched, so the
            // club is still refused.
            Assert.True(player.PlacePiece(wall)); player.SetCraftingStation(World.Workbench); Assert.False(Craft("Club")); Assert.Empty(Known());
            // 8 wood less 0 for the free wall and 6 for the club leaves 2.
            Give("Wood", 8); Assert.True(player.PlacePiece(wall)); Assert.True(Craft("Club")); Assert.Equal(2, Count("Wood"));
        }
        [Fact]
        public void IgnoreCraftingStations()
        {
            Player player = Switch("Ignore crafting stations"); Give("Wood", 50); ItemDrop.ItemData club = player.GetInventory().GetItem("Club");
            // With stations ignored the club takes its 6 wood, 50 − 6 = 44, and the upgrade tab is
            // shown.
            Assert.True(Craft("Club")); Assert.Equal(44, Count("Wood")); Assert.True(InventoryGui.instance.m_tabUpgrade.gameObject.activeSelf);
            // At quality 4 the upgrade is refused without a station and succeeds at the forge,
            // reaching 5.
            club.m_quality = 4; Assert.False(Craft("Club", club)); player.SetCraftingStation(World.Forge); Assert.True(Craft("Club", club)); Assert.Equal(5, club.m_quality);
        }
        [Fact]
        public void OtherPlayersKeepTheNormalRules()
        {
            Switch("Free crafting", "Free building", "Ignore crafting stations", "Unlimited carry capacity"); Player other = new GameObject("Bob").AddComponent<Player>(); Recipe club = Recipe("Club");
            // A second player with no powers still needs materials and a station and keeps the
            // normal carry weight.
            Assert.False(other.HaveRequirements(club, false, 1)); Assert.False(other.RequiredCraftingStation(club, 1, true)); Assert.Equal(300f, other.GetMaxCarryWeight());
        }
        [Fact]
        public void RecipeListRestoresTheBuildFlagWhenItThrows()
        {
            // A null recipe makes GetAvailableRecipes throw, yet the no-cost flag set by free
            // building is still true afterwards.
            Player player = Switch("Free building"); ObjectDB.instance.m_recipes.Insert(0, null);
            Assert.Throws<NullReferenceException>(() => Known()); Assert.True((bool)AccessTools.Field(typeof(Player), "m_noPlacementCost").GetValue(player));
        }
    }
}
