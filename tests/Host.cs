/*
 * Helpers that start the example world and plug-in, drive frames, keys and menu clicks, and read
 * the player's inventory for the tests. By default each Start points BepInEx's config path at a
 * new temporary folder, so the plug-in begins with its default settings. Passing freshSettings
 * false reuses the last folder, which acts like a restart with saved settings. Everything works
 * through static state, so the tests are not run in parallel.
 */
using BepInEx;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using VikingAllfather.Example;
using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace VikingAllfather.Tests
{
    /// <summary>
    /// Starts the example's world and plug-in, with settings of its own, and drives frames and the menu.
    /// </summary>
    internal static class Host
    {
        internal static Player Start(string player = "Alice", string world = "Midgard", bool freshSettings = true)
        {
            if (freshSettings) Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "allfather", Guid.NewGuid().ToString("N"));
            // One frame runs after starting so the plug-in has had an Update before the test acts.
            Player started = World.Start(player, world, 0); Frame(); return started;
        }
        /// <summary>
        /// Edits the settings file by plain text replacement in the current config folder.
        /// </summary>
        internal static void Set(string from, string to) { string file = Path.Combine(Paths.ConfigPath, "RenroDex.Allfather.cfg"); File.WriteAllText(file, File.ReadAllText(file).Replace(from, to)); }
        internal static void Frame(float seconds = 0.1f) { Engine.Frame(seconds); }
        internal static void Press(params string[] keys) { foreach (string key in keys) Input.Press(key); Frame(); }
        internal static void Open(string tab) { if (!Plugin.Instance.Open) Press("F7"); Click(tab); }
        /// <summary>
        /// Fails the test if no control has that label, then runs two frames.
        /// </summary>
        internal static void Click(string label) { Assert.True(GUI.Click(label), label); Frame(); Frame(); }
        internal static bool Shows(string text) { return GUI.Controls.Any(control => control.Text.Contains(text)); }
        internal static void Give(string item, int count) { World.Give(Player.m_localPlayer.GetInventory(), item, count); }
        internal static Recipe Recipe(string item) { return ObjectDB.instance.m_recipes.First(recipe => recipe.name == item); }
        internal static bool Craft(string item, ItemDrop.ItemData upgrade = null) { return InventoryGui.instance.Craft(Player.m_localPlayer, Recipe(item), upgrade); }
        internal static int Count(string item) { return Player.m_localPlayer.GetInventory().CountItems(item); }
        /// <summary>
        /// Types into the control numbered one after the label whose text starts with label, which
        /// is the text field drawn after its hint.
        /// </summary>
        internal static void Enter(string label, string text) { GUI.Type(GUI.Controls.First(control => control.Text.StartsWith(label)).Number + 1, text); Frame(); }
    }
}
