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
    /// Starts the example's world with the plug-in as the loader does, in a settings folder of its own, and drives frames and the menu.
    /// </summary>
    internal static class Host
    {
        internal static Player Start(string player = "Alice", string world = "Midgard", bool freshSettings = true)
        {
            if (freshSettings) Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "allfather-tests", Guid.NewGuid().ToString("N"));
            Player started = World.Start(player, world, 0); Frame(); return started;
        }
        internal static string Settings => File.ReadAllText(Path.Combine(Paths.ConfigPath, "RenroDex.Allfather.cfg"));
        internal static void Frame(float seconds = 0.1f) { Engine.Frame(seconds); }
        internal static void Press(params string[] keys) { foreach (string key in keys) Input.Press(key); Frame(); }
        internal static void Open(string tab) { if (!Plugin.Instance.Open) Press("F7"); Click(tab); }
        internal static void Click(string label) { Assert.True(GUI.Click(label), "No control labelled " + label); Frame(); }
        internal static string Value(string label) { return GUI.Controls.First(control => control.Text.Trim() == label).Value; }
        internal static bool Shows(string text) { return GUI.Controls.Any(control => control.Text.Contains(text)); }
        /// <summary>
        /// Types into the field or slider drawn after the label that begins with labelStart.
        /// </summary>
        internal static void Type(string labelStart, string text) { GUI.Type(GUI.Controls.First(control => control.Text.StartsWith(labelStart)).Number + 1, text); Frame(); }
    }
}
