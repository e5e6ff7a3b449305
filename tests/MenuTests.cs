/*
 * Tests the menu key. Opening shows the title, five tabs and the power toggles, and the key closes
 * the window again. An open menu stops movement and frees the cursor. The menu key pressed in the
 * same frame as the console key keeps the console shut. A key changed in the settings file takes
 * effect after a restart.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static VikingAllfather.Tests.Host;
namespace VikingAllfather.Tests
{
    public class MenuTests
    {
        [Fact]
        public void MenuKeyOpensTheWindowWithItsTabsAndPowersAndClosesIt()
        {
            Start(); Press("F7");
            Assert.Equal("Allfather 0.2.0", GUI.Controls[0].Text);
            Assert.Equal(new[] { "Powers", "Combat", "Gear", "Travel", "Players" }, GUI.Controls.Where(control => control.Kind == "tab").Select(control => control.Text));
            // The Powers tab is shown on opening, with eleven toggles.
            Assert.Equal(11, GUI.Controls.Count(control => control.Kind == "toggle"));
            Click("Players"); Assert.True(Shows("No other players online."));
            Press("F7"); Assert.Empty(GUI.Controls);
        }
        [Fact]
        public void OpenMenuHoldsMovementAndFreesTheCursor()
        {
            Player player = Start(); Press("Forward");
            // Each Forward press moves the player one unit along z.
            Assert.Equal(1f, player.transform.position.z); Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Press("F7"); Press("Forward");
            Assert.Equal(1f, player.transform.position.z); Assert.Equal(CursorLockMode.None, Cursor.lockState); Assert.True(Cursor.visible);
        }
        [Fact]
        public void MenuKeyInTheSameFrameLeavesTheConsoleShut()
        {
            Start(); Press("F7", "Console");
            Assert.True(Plugin.Instance.Open); Assert.False(Terminal.IsVisible());
            Press("Console"); Assert.True(Terminal.IsVisible());
        }
        [Fact]
        public void MenuKeyFromTheSettingsFileAfterARestart()
        {
            Start(); Set("MenuKey = F7", "MenuKey = F8");
            // Reusing the settings folder makes the new Start read the edited MenuKey, so F7 no
            // longer opens the menu.
            Start(freshSettings: false); Press("F7"); Assert.False(Plugin.Instance.Open);
            Press("F8"); Assert.True(Plugin.Instance.Open);
        }
    }
}
