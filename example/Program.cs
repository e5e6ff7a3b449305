/*
 * Runs the example game from a text script. The arguments choose whether to host or join, and
 * which player and world to use. A background thread reads standard input into a queue, and the
 * main loop takes at most one queued command per iteration before it advances the engine by the
 * real time that has passed. "wait" lines put the reader thread to sleep, not the frame loop, so
 * frames keep running while later commands are held back. When input ends, "quit" is queued, which
 * clears the engine and returns from Main.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
        private static void Main(string[] args)
        {
            // With "join", args[2] is split at ':' into host and port, so "server:2456" gives {
            // "server", "2456" }. Otherwise the host slot is null and the port comes from args[2],
            // or "2456" if there is no args[2].
            string[] address = args[0] == "join" ? args[2].Split(':') : new[] { null, args.Length > 2 ? args[2] : "2456" };
            // A null host makes World.Start host the world rather than join one.
            Player player = World.Start(args[1], args.Length > 3 ? args[3] : "Midgard", int.Parse(address[1]), address[0]);
            ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = ReadLine()) != null) if (line.StartsWith("wait ")) Thread.Sleep((int)(Number(line.Substring(5)) * 1000)); else commands.Enqueue(line);
                commands.Enqueue("quit");
            }) { IsBackground = true }.Start();
            // last is reset on every pass, so each frame's delta covers the sleep and any command
            // that ran.
            for (DateTime last = DateTime.UtcNow; ; last = DateTime.UtcNow)
            {
                string command;
                if (commands.TryDequeue(out command))
                {
                    // A false result from Apply means quit. A throwing command, including one with
                    // too few words, prints its message and the loop goes on.
                    try { if (!Apply(player, command.Split(' ', StringSplitOptions.RemoveEmptyEntries))) { Engine.Clear(); return; } }
                    catch (Exception error) { WriteLine("Command failed: " + error.Message); }
                }
                // The 50 ms sleep makes every delta at least about 0.05 s.
                Thread.Sleep(50); Engine.Frame((float)(DateTime.UtcNow - last).TotalSeconds);
            }
        }
        /// <summary>
        /// Unknown and empty commands fall through the switch and return true. Only "quit" returns
        /// false.
        /// </summary>
        private static bool Apply(Player player, string[] word)
        {
            Character troll = World.Creature; Inventory inventory = player.GetInventory(); string rest = string.Join(" ", word.Skip(1));
            switch (word.FirstOrDefault())
            {
                case "press": foreach (string key in word.Skip(1)) Input.Press(key); break;
                case "show": Show(player); break;
                // "#3" clicks control number 3. Any other text is treated as a label, and a
                // missing label is reported.
                case "click": if (rest.StartsWith("#")) GUI.Click(int.Parse(rest.Substring(1))); else if (!GUI.Click(rest)) WriteLine("No control " + rest); break;
                // word[1] is a control number with an optional leading '#'. The remaining words
                // are typed as one space-joined text.
                case "type": GUI.Type(int.Parse(word[1].TrimStart('#')), string.Join(" ", word.Skip(2))); break;
                case "hit": player.Attack(troll, Number(word[1])); WriteLine("Troll health " + troll.GetHealth()); break;
                case "hurt": WriteLine(troll.Attack(player, Number(word[1])) ? "Health " + player.GetHealth() : "The troll ignores you."); break;
                // Raises the recorded peak altitude to the current height plus the given amount.
                case "fall": player.m_maxAirAltitude = player.transform.position.y + Number(word[1]); break;
                case "use":
                    // "use 5 2 10" takes 5 stamina, 2 eitr and 10 durability from every equipped
                    // item.
                    player.m_stamina -= Number(word[1]); player.m_eitr -= Number(word[2]);
                    foreach (ItemDrop.ItemData item in inventory.GetEquippedItems()) item.m_durability -= Number(word[3]);
                    break;
                case "die": player.SetHealth(0f); break;
                case "respawn": Game.instance.RequestRespawn(); break;
                case "give": World.Give(inventory, word[1], int.Parse(word[2])); break;
                // A name that matches neither station passes null.
                case "station": player.SetCraftingStation(new[] { World.Workbench, World.Forge }.FirstOrDefault(station => station.m_name == word[1])); break;
                case "craft":
                case "upgrade":
                    // "upgrade" looks up the held item that has the recipe's name. "craft" passes
                    // null. First throws when no recipe has that name.
                    bool done = InventoryGui.instance.Craft(player, ObjectDB.instance.m_recipes.First(recipe => recipe.name == word[1]), word[0] == "upgrade" ? inventory.GetItem(word[1]) : null);
                    WriteLine((done ? "Done" : "Refused") + ", upgrade tab shown: " + InventoryGui.instance.m_tabUpgrade.gameObject.activeSelf + ". " + Items(inventory)); break;
                case "recipes": List<Recipe> known = new List<Recipe>(); player.GetAvailableRecipes(ref known); WriteLine("Recipes: " + string.Join(", ", known.Select(recipe => recipe.name))); break;
                // A false result from PlacePiece is reported as missing materials.
                case "build": WriteLine((player.PlacePiece(ObjectDB.instance.m_pieces.First(piece => piece.m_name == word[1])) ? "Built. " : "Missing materials. ") + Items(inventory)); break;
                case "quit": return false;
            }
            return true;
        }
        private static float Number(string text) { return float.Parse(text, System.Globalization.CultureInfo.InvariantCulture); }
        private static string Items(Inventory inventory) { return "Inventory: " + string.Join(", ", inventory.GetAllItems().Select(item => $"{item.m_shared.m_name} x{item.m_stack} quality {item.m_quality} durability {item.m_durability}{(item.m_equipped ? " equipped" : "")}")); }
        private static void Show(Player player)
        {
            WriteLine($"At {player.transform.position}, health {player.GetHealth()}, stamina {player.m_stamina}, eitr {player.m_eitr}, carry {player.GetMaxCarryWeight()}, god {player.m_godMode}, ghost {player.m_ghostMode}, flying {player.m_debugFly}, character {player.GetZDOID()}");
            WriteLine($"{Items(player.GetInventory())}\nTroll health {World.Creature.GetHealth()}, camera at {GameCamera.instance.transform.position}, cursor {Cursor.lockState}, console open {Terminal.IsVisible()}, players {string.Join(", ", ZNet.instance.GetPlayerList().Select(info => info.m_name))}");
            WriteLine(GUI.Controls.Count == 0 ? "Menu closed." : string.Join("\n", GUI.Controls));
        }
    }
}
