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
        private static Player Switch(params string[] powers) { Player player = Start(); Open("Powers"); foreach (string power in powers) Click(power); return player; }
        [Fact]
        public void OwnSwitchesGuardHideAndFly()
        {
            Player player = Switch("God mode", "Ghost mode", "Flight");
            Assert.False(World.Creature.Attack(player, 10f)); Assert.True(player.IsDebugFlying());
            Click("Ghost mode"); World.Creature.Attack(player, 10f); Assert.Equal(100f, player.GetHealth());
            Click("God mode"); World.Creature.Attack(player, 10f); Assert.Equal(90f, player.GetHealth());
        }
        [Fact]
        public void RefillsRepairsAndResetSwitchesAllOff()
        {
            Player player = Switch("Unlimited stamina", "Unlimited eitr", "Maintain durability"); ItemDrop.ItemData club = player.GetInventory().GetItem("Club");
            player.m_stamina = 70f; player.m_eitr = 80f; club.m_durability = 60f; Frame();
            Assert.Equal(100f, player.m_stamina); Assert.Equal(100f, player.m_eitr); Assert.Equal(100f, club.m_durability);
            Click("Reset powers"); Assert.Equal(0, Plugin.Instance.SharedPowerMask());
            player.m_stamina = 70f; club.m_durability = 60f; Frame(); Assert.Equal(70f, player.m_stamina); Assert.Equal(60f, club.m_durability);
        }
        [Fact]
        public void CarryCapacityAndFallDamage()
        {
            Player player = Switch("Unlimited carry capacity", "No fall damage");
            Assert.Equal(1000000f, player.GetMaxCarryWeight()); player.m_maxAirAltitude = 20f; Frame(); Assert.Equal(100f, player.GetHealth());
            Click("Unlimited carry capacity"); Click("No fall damage");
            Assert.Equal(300f, player.GetMaxCarryWeight()); player.m_maxAirAltitude = 20f; Frame(); Assert.Equal(20f, player.GetHealth());
        }
        [Fact]
        public void FreeCraftingNeedsOnlyTheStationLearnsNothingAndKeepsDlcRules()
        {
            Player player = Switch("Free crafting");
            Assert.False(Craft("Club")); player.SetCraftingStation(World.Workbench);
            Assert.True(Craft("Club")); Assert.False(Craft("Helmet")); Assert.True(Craft("Stew")); Assert.Equal(2, Count("Stew"));
            Give("Wood", 10); Assert.True(Craft("Club")); Assert.Equal(10, Count("Wood")); Assert.Equal(3, Count("Club"));
            List<Recipe> known = new List<Recipe>(); player.GetAvailableRecipes(ref known); Assert.Empty(known);
            Click("Free crafting"); player.SetCraftingStation(World.Workbench); Give("Wood", 1); player.GetAvailableRecipes(ref known); Assert.Contains(Recipe("Club"), known);
        }
        [Fact]
        public void FreeBuildingBuildsForNothingWhileCraftingStillCosts()
        {
            Player player = Switch("Free building"); Piece wall = ObjectDB.instance.m_pieces[0]; List<Recipe> known = new List<Recipe>();
            Assert.True(player.PlacePiece(wall)); player.SetCraftingStation(World.Workbench); Assert.False(Craft("Club"));
            player.GetAvailableRecipes(ref known); Assert.Empty(known);
            Give("Wood", 8); Assert.True(player.PlacePiece(wall)); Assert.True(Craft("Club")); Assert.Equal(2, Count("Wood"));
        }
        [Fact]
        public void IgnoringStationsCraftsAnywhereAndUpgradesPastTheCapOnlyAtAnUpgrader()
        {
            Player player = Switch("Ignore crafting stations"); Give("Wood", 50); ItemDrop.ItemData club = player.GetInventory().GetItem("Club");
            Assert.True(Craft("Club")); Assert.Equal(44, Count("Wood")); Assert.True(InventoryGui.instance.m_tabUpgrade.gameObject.activeSelf);
            club.m_quality = 4; Assert.False(Craft("Club", club));
            player.SetCraftingStation(World.Forge); Assert.True(Craft("Club", club)); Assert.Equal(5, club.m_quality);
        }
        [Fact]
        public void OtherPlayersKeepTheNormalRules()
        {
            Switch("Free crafting", "Free building", "Ignore crafting stations", "Unlimited carry capacity"); Player other = new GameObject("Bob").AddComponent<Player>(); Recipe club = Recipe("Club");
            Assert.False(other.HaveRequirements(club, false, 1)); Assert.False(other.RequiredCraftingStation(club, 1, true)); Assert.Equal(300f, other.GetMaxCarryWeight());
            other.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = club.m_resources[0].m_resItem.m_itemData.m_shared, m_stack = 6 }); other.ConsumeResources(club.m_resources, 1);
            Assert.Equal(0, other.GetInventory().CountItems("Wood"));
        }
        [Fact]
        public void RecipeListRestoresTheBuildFlagEvenWhenItThrows()
        {
            Player player = Switch("Free building"); ObjectDB.instance.m_recipes.Insert(0, null); List<Recipe> known = new List<Recipe>();
            Assert.Throws<NullReferenceException>(() => player.GetAvailableRecipes(ref known));
            Assert.True((bool)AccessTools.Field(typeof(Player), "m_noPlacementCost").GetValue(player));
        }
    }
}
