using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
namespace VikingAllfather.Tests
{
    public class MenuTests
    {
        [Fact]
        public void MenuKeyOpensTheWindowWithItsTabsAndPowersAndClosesIt()
        {
            Host.Start(); Host.Press("F7");
            Assert.Equal("Allfather 0.2.0", GUI.Controls[0].Text);
            Assert.Equal(new[] { "Powers", "Combat", "Gear", "Travel", "Players" }, GUI.Controls.Where(control => control.Kind == "tab").Select(control => control.Text));
            Assert.Equal(11, GUI.Controls.Count(control => control.Kind == "toggle"));
            Assert.True(Host.Shows("Ignore crafting stations"));
            Host.Press("F7"); Assert.Empty(GUI.Controls);
        }
        [Fact]
        public void OpenMenuHoldsMovementAndFreesTheCursor()
        {
            Player player = Host.Start(); Host.Press("Forward");
            Assert.Equal(1f, player.transform.position.z); Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Host.Press("F7"); Host.Press("Forward");
            Assert.Equal(1f, player.transform.position.z); Assert.Equal(CursorLockMode.None, Cursor.lockState); Assert.True(Cursor.visible);
        }
        [Fact]
        public void MenuKeyInTheSameFrameLeavesTheConsoleShut()
        {
            Host.Start(); Host.Press("F7", "Console");
            Assert.True(Plugin.Instance.Open); Assert.False(Terminal.IsVisible());
            Host.Press("Console"); Assert.True(Terminal.IsVisible());
        }
        [Fact]
        public void PlayersPageAloneSaysSo()
        {
            Host.Start(); Host.Open("Players");
            Assert.True(Host.Shows("No other players online."));
        }
        [Fact]
        public void MenuKeyFromTheSettingsFileAfterARestart()
        {
            Host.Start(); File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "RenroDex.Allfather.cfg"), Host.Settings.Replace("MenuKey = F7", "MenuKey = F8"));
            Host.Start(freshSettings: false); Host.Press("F7"); Assert.False(Plugin.Instance.Open);
            Host.Press("F8"); Assert.True(Plugin.Instance.Open);
        }
    }
}
