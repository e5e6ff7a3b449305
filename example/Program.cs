using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using static System.Console;
namespace VikingAllfather.Example
{
    /// <summary>
    /// Runs frames continuously and applies one command from standard input before each frame.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "host" && args[0] != "join") || (args[0] == "join" && (args.Length < 3 || !args[2].Contains(':'))))
            {
                WriteLine("Usage: host NAME [PORT] [WORLD] | join NAME HOST:PORT"); return 1;
            }
            Player player = args[0] == "host" ? World.Start(args[1], args.Length > 3 ? args[3] : "Midgard", args.Length > 2 ? int.Parse(args[2], CultureInfo.InvariantCulture) : 2456) : World.Start(args[1], "", int.Parse(args[2].Split(':')[1], CultureInfo.InvariantCulture), args[2].Split(':')[0]);
            ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = ReadLine()) != null) if (line.Trim().StartsWith("wait ")) Thread.Sleep(TimeSpan.FromSeconds(double.Parse(line.Trim().Substring(5), CultureInfo.InvariantCulture))); else commands.Enqueue(line);
                commands.Enqueue("quit");
            }) { IsBackground = true }.Start();
            DateTime last = DateTime.UtcNow;
            while (true)
            {
                string command;
                if (commands.TryDequeue(out command))
                {
                    try { if (!Apply(player, command.Split(' ', StringSplitOptions.RemoveEmptyEntries))) { Engine.Clear(); return 0; } }
                    catch (Exception error) { WriteLine("Command failed: " + error.Message); }
                }
                Thread.Sleep(50); DateTime now = DateTime.UtcNow; Engine.Frame((float)(now - last).TotalSeconds); last = now;
            }
        }
        private static bool Apply(Player player, string[] word)
        {
            if (word.Length == 0) return true;
            Character creature = World.Creature; Inventory inventory = player.GetInventory();
            string rest = string.Join(" ", word.Skip(1));
            switch (word[0])
            {
                case "press": foreach (string key in word.Skip(1)) Input.Press(key); break;
                case "show": Show(player); break;
                case "click":
                    if (rest.StartsWith("#")) GUI.Click(int.Parse(rest.Substring(1), CultureInfo.InvariantCulture));
                    else if (!GUI.Click(rest)) WriteLine("No control labelled " + rest + ".");
                    break;
                case "type": GUI.Type(int.Parse(word[1].TrimStart('#'), CultureInfo.InvariantCulture), string.Join(" ", word.Skip(2))); break;
                case "hit": WriteLine(player.Attack(creature, Number(word[1])) ? creature.m_name + " health " + creature.GetHealth() + "." : "Nothing to strike."); break;
                case "hurt": WriteLine(creature.Attack(player, Number(word[1])) ? creature.m_name + " strikes; " + player.m_name + " health " + player.GetHealth() + "." : creature.m_name + " ignores " + player.m_name + "."); break;
                case "fall": player.m_maxAirAltitude = player.transform.position.y + Number(word[1]); WriteLine(player.m_name + " falls " + word[1] + " m."); break;
                case "use":
                    player.m_stamina -= Number(word[1]); player.m_eitr -= Number(word[2]);
                    foreach (ItemDrop.ItemData item in inventory.GetEquippedItems()) item.m_durability = Mathf.Max(0f, item.m_durability - Number(word[3]));
                    break;
                case "die": player.SetHealth(0f); break;
                case "respawn": Game.instance.RequestRespawn(); WriteLine(player.m_name + " respawned at " + player.transform.position.ToString("F1") + "."); break;
                case "give":
                    ItemDrop.ItemData given = ObjectDB.instance.m_items.First(item => item.name == word[1]).m_itemData.Clone(); given.m_stack = (int)Number(word[2]);
                    inventory.AddItem(given); break;
                case "station": player.SetCraftingStation(word[1] == "none" ? null : new[] { World.Workbench, World.Forge }.First(station => station.m_name == word[1])); break;
                case "craft":
                case "upgrade":
                    Recipe chosen = ObjectDB.instance.m_recipes.First(recipe => recipe.name == word[1]); ItemDrop.ItemData upgraded = word[0] == "upgrade" ? inventory.GetItem(word[1]) : null;
                    bool done = InventoryGui.instance.Craft(player, chosen, upgraded);
                    WriteLine((done ? "Done: " : "Refused: ") + word[0] + " " + word[1] + (InventoryGui.instance.m_tabUpgrade.gameObject.activeSelf ? " (upgrade tab shown)" : " (upgrade tab hidden)") + ". Inventory: " + Items(inventory)); break;
                case "recipes": List<Recipe> available = new List<Recipe>(); player.GetAvailableRecipes(ref available); WriteLine("Recipes: " + string.Join(", ", available.Select(recipe => recipe.name))); break;
                case "build": WriteLine((player.PlacePiece(ObjectDB.instance.m_pieces.First(piece => piece.m_name == word[1])) ? "Built " : "Missing materials for ") + word[1] + ". Inventory: " + Items(inventory)); break;
                case "quit": return false;
                default: WriteLine("Unknown command: " + word[0]); break;
            }
            return true;
        }
        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
        private static string Items(Inventory inventory) { return string.Join(", ", inventory.GetAllItems().Select(item => $"{item.m_shared.m_name} x{item.m_stack} quality {item.m_quality} durability {item.m_durability}/{item.GetMaxDurability()}{(item.m_equipped ? " equipped" : "")}")); }
        private static void Show(Player player)
        {
            Character troll = World.Creature; GameCamera camera = GameCamera.instance; CraftingStation station = player.GetCurrentCraftingStation();
            WriteLine($"{player.m_name} at {player.transform.position.ToString("F1")}{(player.IsDead() ? ", dead" : "")}, health {player.GetHealth()}/{player.GetMaxHealth()}, stamina {player.m_stamina}/{player.m_maxStamina}, eitr {player.m_eitr}/{player.m_maxEitr}, carry capacity {player.GetMaxCarryWeight()}, god mode {player.InGodMode()}, ghost mode {player.InGhostMode()}, flying {player.IsDebugFlying()}, station {(station ? station.m_name : "none")}, character {player.GetZDOID()}");
            WriteLine($"Inventory: {Items(player.GetInventory())}\n{troll.m_name} health {troll.GetHealth()}; camera at {camera.transform.position.ToString("F1")}, free fly {camera.InFreeFly()}; cursor {Cursor.lockState}; console open {Terminal.IsVisible()}; players online: {string.Join(", ", ZNet.instance.GetPlayerList().Select(info => info.m_name))}");
            WriteLine(GUI.Controls.Count == 0 ? "Menu closed." : string.Join("\n", GUI.Controls));
        }
    }
}
