/*
 * Exercises the single-player features through the Host harness: combat scaling, gear quality
 * limits, death history, teleporting by coordinates or bookmark, and the terrain camera. Most
 * tests start the host, open a tab and drive it with Enter and Click, then check the game state.
 * Restarting with freshSettings false shows that settings, deaths and bookmarks survive. The last
 * two tests call the history and rule classes directly, without the UI.
 */
using System;
using System.Linq;
using UnityEngine;
using VikingAllfather.Example;
using Xunit;
using static VikingAllfather.Tests.Host;
namespace VikingAllfather.Tests
{
    public class TravelTests
    {
        [Fact]
        public void CombatSettingsScaleHitsAndStaySet()
        {
            Player player = Start(); Character troll = World.Creature; Open("Combat");
            // The troll starts at 1000, and a hit of 10 tripled takes 30, leaving 970.
            Enter("Damage multiplier", "3"); player.Attack(troll, 10f); Assert.Equal(970f, troll.GetHealth());
            // A certain critical doubles the tripled hit to 60, so 970 - 60 = 910.
            Enter("Critical chance", "100"); player.Attack(troll, 10f); Assert.Equal(910f, troll.GetHealth());
            // Incoming 50 halves the troll's hit of 10, so 100 - 5 = 95.
            Enter("Incoming", "50"); troll.Attack(player, 10f); Assert.Equal(95f, player.GetHealth());
            Start(freshSettings: false); Open("Combat"); Assert.True(Shows("Damage multiplier: 3"));
        }
        [Fact]
        public void GearQualityStaysWithinTheCapUnlessAllowed()
        {
            ItemDrop.ItemData club = Start().GetInventory().GetItem("Club"); Open("Gear");
            // Quality 4 is allowed without permission, but 5 first asks for beyond-cap editing.
            Enter("Quality", "4"); Click("Set quality of Club"); Assert.Equal(4, club.m_quality);
            Enter("Quality", "5"); Click("Set quality of Club"); Assert.True(Shows("Enable beyond-cap editing for this quality."));
            Click("Allow quality"); Click("Set quality of Club"); Assert.Equal(5, club.m_quality);
            // Non-numeric input is refused, and quality stays at 5.
            Enter("Quality", "abc"); Click("Set quality of Club"); Assert.True(Shows("Gear quality must be 1–100.")); Assert.Equal(5, club.m_quality);
        }
        [Fact]
        public void DeathsAreListedForThisCharacterAndWorldAfterARestart()
        {
            Player player = Start(); player.transform.position = new Vector3(5f, 0f, 5f); player.SetHealth(0f); Game.instance.RequestRespawn();
            // Death entries are labelled with one-decimal coordinates, and taking one lands the
            // player one unit above the recorded y.
            Open("Travel"); Click("Go to death at (5.0, 0.0, 5.0)"); Assert.Equal(new Vector3(5f, 1f, 5f), player.transform.position);
            Start(freshSettings: false); Open("Travel"); Assert.True(Shows("Go to death at"));
            // A different world, or a different character, sees none of these deaths.
            Start("Alice", "Asgard", false); Open("Travel"); Assert.False(Shows("Go to death at"));
            Start("Bob", "Midgard", false); Open("Travel"); Assert.False(Shows("Go to death at"));
        }
        [Fact]
        public void CoordinatesAndBookmarksTeleport()
        {
            Player player = Start(); Open("Travel");
            Enter("X", "abc"); Click("Teleport to coordinates"); Assert.True(Shows("X, Y and Z must be numbers."));
            // x 20000 is outside the world, so the player stays at the origin.
            Enter("X", "20000"); Click("Teleport to coordinates"); Assert.Equal(Vector3.zero, player.transform.position);
            Enter("X", "100"); Click("Teleport to coordinates"); Assert.Equal(new Vector3(100f, 0f, 0f), player.transform.position);
            // Without a name, no bookmark is saved.
            Click("Bookmark current position"); Assert.Empty(Plugin.Instance.SavedDestinations());
            Enter("Bookmark name", "Home"); Click("Bookmark current position");
            // The bookmark survives the restart, and the check reads m_localPlayer, the player of
            // the new start.
            Start(freshSettings: false); Open("Travel"); Click("Go to bookmark: Home"); Assert.Equal(100f, Player.m_localPlayer.transform.position.x);
        }
        [Fact]
        public void TerrainCameraFliesWhilePlayerInputIsHeld()
        {
            Player player = Start(); Transform camera = GameCamera.instance.transform; Open("Travel"); Click("Terrain camera"); Press("F7");
            // With the camera active and F7 pressed, Forward moves only the camera by 1, and
            // Attack leaves the creature at 1000.
            Press("Forward"); Press("Attack"); Assert.Equal(0f, player.transform.position.z); Assert.Equal(1f, camera.position.z); Assert.Equal(1000f, World.Creature.GetHealth());
            // A second F7 stops the camera moving.
            Press("F7"); Press("Forward"); Assert.Equal(1f, camera.position.z);
            // With the camera off, Forward moves the player again.
            Click("Terrain camera"); Press("F7"); Press("Forward"); Assert.Equal(1f, player.transform.position.z);
        }
        [Fact]
        public void DeathHistoryKeepsTheNewestThreePerCharacterAndWorld()
        {
            DeathHistory history = new DeathHistory(), loaded = new DeathHistory();
            for (int i = 1; i <= 4; i++) history.Add(new DeathRecord { Character = 1, World = 2, UtcTicks = i });
            history.Add(new DeathRecord { Character = 1, World = 3 }); Assert.Throws<ArgumentException>(() => history.Add(new DeathRecord { X = 20000f }));
            // Of four deaths for one character and world, only ticks 4, 3 and 2 remain, newest
            // first. The other world keeps its own single record, and x 20000 throws.
            Assert.Equal(new long[] { 4, 3, 2 }, history.For(1, 2).Select(record => record.UtcTicks)); Assert.Single(history.For(1, 3));
            // Load drops the junk entry, the record at x 20000 and the one whose third field is
            // -1, so the reloaded history serializes the same as the original.
            loaded.Load(history.Serialize() + ";junk;1|2|3|20000|0|0;1|2|-1|0|0|0"); Assert.Equal(history.Serialize(), loaded.Serialize());
        }
        [Fact]
        public void CombatAndGearRulesHoldTheirBounds()
        {
            // 30 counts as a critical with 0.25 but not with 0.3, and NaN never does.
            Assert.True(CombatRules.Critical(30f, 0.25f)); Assert.False(CombatRules.Critical(30f, 0.3f)); Assert.False(CombatRules.Critical(float.NaN, 0f));
            // 500 with a critical at 50 gives 1000, and 0 gives 1. Incoming 200 gives 0, and NaN
            // falls back to 1.
            Assert.Equal(1000f, CombatRules.Multiplier(500f, true, 50f)); Assert.Equal(1f, CombatRules.Multiplier(0f, false, 2f)); Assert.Equal(0f, CombatRules.Incoming(200f)); Assert.Equal(1f, CombatRules.Incoming(float.NaN));
            Assert.Equal(1, GearRules.Quality(1, 0, false));
            // 0 and 101 throw even when beyond-cap editing is allowed, matching the 1–100 message
            // in the UI.
            Assert.Throws<ArgumentException>(() => GearRules.Quality(0, 4, true)); Assert.Throws<ArgumentException>(() => GearRules.Quality(101, 4, true));
        }
    }
}
