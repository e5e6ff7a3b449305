/*
 * Adds an in-game menu that a configurable key opens and closes. Its tabs switch player powers,
 * set combat multipliers, set the quality of equipped gear, teleport to typed coordinates,
 * bookmarks or recorded deaths, and pass other players to RemotePowers. Awake binds the settings,
 * loads the death history, creates RemotePowers and applies every Harmony patch in the assembly;
 * OnDestroy undoes those. Update applies per-frame powers and ticks RemotePowers, and OnGUI draws
 * the window. Every menu action goes through Run, so an exception becomes a note at the foot of
 * the window rather than breaking drawing.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
namespace VikingAllfather
{
    [BepInPlugin(Guid, "Allfather", Version)]
    public class Plugin : BaseUnityPlugin
    {
        private const string Guid = "RenroDex.Allfather";
        private const string Version = "0.2.0";
        private static readonly string[] Tabs = { "Powers", "Combat", "Gear", "Travel", "Players" };
        /// <summary>
        /// Reflection gives access to the player's non-public no-placement-cost flag.
        /// </summary>
        private static readonly System.Reflection.FieldInfo NoPlacementCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
        internal static Plugin Instance;
        /// <summary>
        /// OriginalNoCost holds the player's own no-cost flag from before free building was
        /// switched on.
        /// </summary>
        internal bool Open, TerrainCameraMode, OriginalNoCost;
        /// <summary>
        /// Indexed by (int)SharedPower. God, flight and ghost are read from the player, not from
        /// this array.
        /// </summary>
        private readonly bool[] powers = new bool[PowerRules.Count];
        private readonly DeathHistory deaths = new DeathHistory();
        private readonly List<string> notes = new List<string>();
        private ConfigEntry<KeyCode> menuKey;
        private ConfigEntry<float> damage, criticalChance, criticalScale, incomingReduction, idleSeconds;
        private ConfigEntry<bool> allowRequests, allowPowers;
        private ConfigEntry<string> deathData, bookmarkData;
        private Harmony harmony;
        private RemotePowers remote;
        private Action confirmAction;
        /// <summary>
        /// Text fields are kept as raw strings so edits survive between frames. They are parsed
        /// only when a button runs.
        /// </summary>
        private string confirmText, x = "0", y = "0", z = "0", bookmarkName = "", qualityText = "1", chosenPlayer;
        private int tab;
        private bool beyondCap;
        private Vector3? previousPosition;
        internal bool Weight => powers[(int)SharedPower.UnlimitedCarryCapacity]; internal bool NoFall => powers[(int)SharedPower.NoFallDamage];
        internal bool FreeCraft => powers[(int)SharedPower.FreeCrafting]; internal bool FreeBuild => powers[(int)SharedPower.FreeBuilding]; internal bool IgnoreStation => powers[(int)SharedPower.IgnoreCraftingStations];
        internal bool UsesConsoleKeyThisFrame => Input.GetKeyDown(menuKey.Value); internal string MenuShortcut => menuKey.Value.ToString();
        internal float RemoteIdleSeconds => idleSeconds.Value; internal bool AllowRemoteRequests => allowRequests.Value; internal bool AllowRemotePowers => allowPowers.Value;
        private void Awake()
        {
            Instance = this;
            menuKey = Config.Bind("General", "MenuKey", KeyCode.F7, "Menu key.");
            damage = Config.Bind("Combat", "DamageMultiplier", 1f, "1 to 100.");
            criticalChance = Config.Bind("Combat", "CriticalChance", 0f, "Percent.");
            criticalScale = Config.Bind("Combat", "CriticalScale", 2f, "1 to 10.");
            incomingReduction = Config.Bind("Combat", "IncomingReduction", 0f, "Percent.");
            allowRequests = Config.Bind("Remote", "AllowRequests", true, "Allow control requests.");
            allowPowers = Config.Bind("Remote", "AllowPowers", true, "Allow remote power switches.");
            idleSeconds = Config.Bind("Remote", "IdleSeconds", 300f, "Idle time that ends control.");
            deathData = Config.Bind("Data", "Deaths", "", "Deaths.");
            bookmarkData = Config.Bind("Data", "Bookmarks", "", "Bookmarks.");
            // Deaths are loaded before RemotePowers is created, and patches are applied last.
            deaths.Load(deathData.Value); remote = new RemotePowers(this); harmony = new Harmony(Guid); harmony.PatchAll(typeof(Plugin).Assembly);
        }
        /// <summary>
        /// Removes only the patches registered under this plug-in's Harmony id.
        /// </summary>
        private void OnDestroy() { remote.Dispose(); harmony.UnpatchAll(harmony.Id); Instance = null; }
        private void Update()
        {
            if (Input.GetKeyDown(menuKey.Value)) Open = !Open;
            Player player = Player.m_localPlayer;
            // Dead players are skipped, so refills and repairs wait until respawn.
            if (player && !player.IsDead())
            {
                // Refilling every frame undoes any use of stamina by the next frame.
                if (powers[(int)SharedPower.UnlimitedStamina]) player.m_stamina = player.m_maxStamina;
                if (powers[(int)SharedPower.UnlimitedEitr]) player.m_eitr = player.m_maxEitr;
                if (powers[(int)SharedPower.MaintainDurability]) Repair(player);
            }
            remote.Tick();
        }
        /// <summary>
        /// A stable hash of the Guid keeps the same window id on every frame.
        /// </summary>
        private void OnGUI() { if (Open) GUILayout.Window(Guid.GetStableHashCode(), new Rect(40f, 40f, 520f, 640f), DrawWindow, "Allfather " + Version); }
        private void DrawWindow(int id)
        {
            if (confirmAction != null)
            {
                Hint(confirmText);
                // confirmAction is cleared before it runs, so a throwing action still closes the
                // prompt.
                if (GUILayout.Button("Confirm")) { Action action = confirmAction; confirmAction = null; Run(action); }
                if (GUILayout.Button("Cancel")) confirmAction = null;
            }
            else
            {
                tab = GUILayout.SelectionGrid(tab, Tabs, Tabs.Length, GUILayout.Height(32f));
                // Any tab index above 3 draws the Players tab.
                if (tab == 0) DrawPowers(); else if (tab == 1) DrawCombat(); else if (tab == 2) DrawGear(); else if (tab == 3) DrawTravel(); else DrawPlayers();
            }
            // Notes show under both the prompt and the tabs.
            foreach (string note in notes) Hint(note);
        }
        private void DrawPowers()
        {
            // Each toggle compares against the live state. A change goes through Run, so having no
            // local player turns into a note.
            foreach (SharedPower power in Enum.GetValues(typeof(SharedPower))) { bool old = HasPower(power); if (GUILayout.Toggle(old, PowerRules.Label(power)) != old) Run(() => SetSharedPower(power, !old)); }
            // Incoming remote powers are revoked first, then every power, god, flight and ghost
            // included, is switched off.
            Button("Reset powers", () => { remote.RevokeIncoming(); foreach (SharedPower power in Enum.GetValues(typeof(SharedPower))) SetSharedPower(power, false); Note("All powers are off."); });
        }
        private void DrawCombat() { Slider(damage, "Damage multiplier", 1f, 100f); Slider(criticalChance, "Critical chance %", 0f, 100f); Slider(criticalScale, "Critical scale", 1f, 10f); Slider(incomingReduction, "Incoming damage reduction %", 0f, 100f); }
        private void Slider(ConfigEntry<float> entry, string label, float min, float max)
        {
            // The entry is written only when the slider has moved.
            Hint(label + ": " + entry.Value.ToString("0.##", CultureInfo.InvariantCulture)); float next = GUILayout.HorizontalSlider(entry.Value, min, max); if (next != entry.Value) entry.Value = next;
        }
        private void DrawGear()
        {
            beyondCap = GUILayout.Toggle(beyondCap, "Allow quality beyond the normal maximum");
            Hint("Quality (1–100)"); qualityText = GUILayout.TextField(qualityText);
            Player player = Player.m_localPlayer; if (!player) return;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems()) Button("Set quality of " + item.m_shared.m_name + " (" + item.m_quality + " of " + item.m_shared.m_maxQuality + ")", () =>
            {
                // Text that does not parse passes 0. GearRules.Quality decides the result from the
                // request, the item's maximum and beyondCap.
                int requested; item.m_quality = GearRules.Quality(int.TryParse(qualityText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out requested) ? requested : 0, item.m_shared.m_maxQuality, beyondCap);
                Note(item.m_shared.m_name + " is now quality " + item.m_quality + ".");
            });
        }
        private void DrawTravel()
        {
            Header("Coordinates"); Hint("X"); x = GUILayout.TextField(x); Hint("Y"); y = GUILayout.TextField(y); Hint("Z"); z = GUILayout.TextField(z);
            Button("Teleport to coordinates", () => Teleport(CoordinateTarget()));
            Header("Bookmarks"); Hint("Bookmark name"); bookmarkName = GUILayout.TextField(bookmarkName);
            Button("Bookmark current position", AddBookmark);
            // Bookmarks are parsed again from the setting on every frame.
            foreach (KeyValuePair<string, Vector3> bookmark in SavedDestinations()) Button("Go to bookmark: " + bookmark.Key, () => Teleport(bookmark.Value));
            Header("Recorded deaths");
            foreach (DeathRecord death in CurrentDeathRecords())
            {
                // One unit is added to the height so the player lands above the death point. The
                // time is shown in local time.
                Vector3 point = new Vector3(death.X, death.Y, death.Z); Button("Go to death at " + point.ToString("F1") + " / " + new DateTime(death.UtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("g"), () => Teleport(point + Vector3.up));
            }
            bool camera = GUILayout.Toggle(TerrainCameraMode, "Terrain camera");
            // With no camera the toggle is ignored and TerrainCameraMode stays as it was.
            if (camera != TerrainCameraMode && GameCamera.instance) { GameCamera.instance.ToggleFreeFly(); TerrainCameraMode = camera; }
        }
        private void DrawPlayers()
        {
            remote.DrawIncoming();
            // The local player is left out by user id.
            List<ZNet.PlayerInfo> others = ZNet.instance.GetPlayerList().Where(info => info.m_characterID.UserID != ZNet.GetUID()).ToList();
            if (others.Count == 0) Hint("No other players online.");
            foreach (ZNet.PlayerInfo info in others) Button(info.m_name, () => chosenPlayer = info.m_name);
            // Players are chosen by name. Take(1) draws only the first when names repeat.
            foreach (ZNet.PlayerInfo info in others.Where(info => info.m_name == chosenPlayer).Take(1)) remote.DrawFor(info);
        }
        /// <summary>
        /// Unity's bool conversion makes a destroyed or missing player count as not local.
        /// </summary>
        internal bool Local(Player player) { return player && player == Player.m_localPlayer; }
        internal void UnlockCursor() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        private static Player LocalPlayer() { return Player.m_localPlayer ? Player.m_localPlayer : throw new InvalidOperationException("No local player."); }
        private bool HasPower(SharedPower power)
        {
            // God, flight and ghost read the player's own flags and report false with no player.
            Player player = Player.m_localPlayer; if (power == SharedPower.GodMode) return player && player.m_godMode;
            if (power == SharedPower.Flight) return player && player.m_debugFly;
            if (power == SharedPower.GhostMode) return player && player.m_ghostMode;
            return powers[(int)power];
        }
        /// <summary>
        /// One bit per power index, so powers at indexes 1 and 3 give 2 + 8 = 10.
        /// </summary>
        internal int SharedPowerMask() { int mask = 0; foreach (SharedPower power in Enum.GetValues(typeof(SharedPower))) if (HasPower(power)) mask |= 1 << (int)power; return mask; }
        /// <summary>
        /// Free building sets the player's no-cost flag; switching it off restores OriginalNoCost.
        /// </summary>
        internal void SetSharedPower(SharedPower power, bool on)
        {
            // LocalPlayer throws before anything changes when there is no player.
            Player player = LocalPlayer(); if (power == SharedPower.GodMode) player.m_godMode = on;
            else if (power == SharedPower.Flight) player.m_debugFly = on;
            else if (power == SharedPower.GhostMode) player.m_ghostMode = on;
            else if (power == SharedPower.FreeBuilding && on != FreeBuild)
            {
                if (on) OriginalNoCost = (bool)NoPlacementCost.GetValue(player);
                NoPlacementCost.SetValue(player, on || OriginalNoCost);
            }
            // The array slot is set for every power, even though HasPower ignores it for god,
            // flight and ghost.
            powers[(int)power] = on;
        }
        private static void Repair(Player player) { foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems()) item.m_durability = item.GetMaxDurability(); }
        internal void OutgoingCombat(Character target, ref HitData hit)
        {
            // Only hits the local player makes on someone else are scaled. A critical is decided
            // from Random.value and the configured chance.
            Player local = Player.m_localPlayer; if (local && target != local && hit.m_attacker == local) hit.ApplyModifier(CombatRules.Multiplier(damage.Value, CombatRules.Critical(criticalChance.Value, UnityEngine.Random.value), criticalScale.Value));
        }
        /// <summary>
        /// Only hits on the local player are reduced.
        /// </summary>
        internal void IncomingCombat(Character target, ref HitData hit) { if (target && target == Player.m_localPlayer) hit.ApplyModifier(CombatRules.Incoming(incomingReduction.Value)); }
        internal void RecordDeath(PlayerProfile profile, Vector3 point)
        {
            try
            {
                // Each record is keyed by character id and world uid. The whole history is saved
                // back to the setting after every add.
                deaths.Add(new DeathRecord { Character = profile.GetPlayerID(), World = ZNet.instance.GetWorldUID(), UtcTicks = DateTime.UtcNow.Ticks, X = point.x, Y = point.y, Z = point.z });
                deathData.Value = deaths.Serialize(); Note("Death recorded at " + point.ToString("F1") + ".");
            }
            catch (Exception error) { Note("Death not recorded: " + error.Message); }
        }
        internal DeathRecord[] CurrentDeathRecords() { return deaths.For(Game.instance.GetPlayerProfile().GetPlayerID(), ZNet.instance.GetWorldUID()); }
        internal void Teleport(Vector3 point)
        {
            // Invalid destinations throw before the player moves or previousPosition changes.
            if (!Rules.ValidDestination(point.x, point.y, point.z)) throw new InvalidOperationException("Destination " + point.ToString("F1") + " is outside the world.");
            // The old position is saved first so that Return can go back to it.
            Player player = LocalPlayer(); previousPosition = player.transform.position; player.TeleportTo(point, player.transform.rotation, true);
            Note("Teleported to " + point.ToString("F1") + ".");
        }
        internal Vector3 CoordinateTarget()
        {
            // All three fields must parse as finite numbers, or nothing happens.
            float targetX, targetY, targetZ; if (!Rules.FiniteFloat(x, out targetX) || !Rules.FiniteFloat(y, out targetY) || !Rules.FiniteFloat(z, out targetZ)) throw new InvalidOperationException("X, Y and Z must be numbers.");
            return new Vector3(targetX, targetY, targetZ);
        }
        /// <summary>
        /// Bookmarks are saved as name|x|y|z entries joined by ';', so a name may hold neither.
        /// </summary>
        internal Dictionary<string, Vector3> SavedDestinations()
        {
            Dictionary<string, Vector3> saved = new Dictionary<string, Vector3>();
            // Malformed entries are skipped, including the single empty entry an empty setting
            // gives. With a repeated name, the later entry wins.
            foreach (string[] part in bookmarkData.Value.Split(';').Select(entry => entry.Split('|')))
            {
                float pointX, pointY, pointZ; if (part.Length == 4 && part[0].Length > 0 && Rules.FiniteFloat(part[1], out pointX) && Rules.FiniteFloat(part[2], out pointY) && Rules.FiniteFloat(part[3], out pointZ)) saved[part[0]] = new Vector3(pointX, pointY, pointZ);
            }
            return saved;
        }
        private void AddBookmark()
        {
            string name = bookmarkName.Trim(); if (name.Length == 0 || name.IndexOfAny(new[] { ';', '|' }) >= 0) throw new InvalidOperationException("A bookmark needs a name without ';' or '|'.");
            Dictionary<string, Vector3> saved = SavedDestinations(); saved[name] = LocalPlayer().transform.position;
            // "R" with the invariant culture writes each float so that FiniteFloat reads back the
            // same value.
            bookmarkData.Value = string.Join(";", saved.Select(entry => string.Format(CultureInfo.InvariantCulture, "{0}|{1:R}|{2:R}|{3:R}", entry.Key, entry.Value.x, entry.Value.y, entry.Value.z)));
            Note("Bookmarked " + name + ".");
        }
        /// <summary>
        /// Returns the message for the requester. Exceptions, such as having no player or no
        /// previous position, go to the caller.
        /// </summary>
        internal string ExecuteRemoteAction(RemoteAction action, Vector3 destination)
        {
            Player player = LocalPlayer();
            switch (action)
            {
                case RemoteAction.Heal: player.Heal(player.m_maxHealth); return "Healed.";
                case RemoteAction.RefillStamina: player.m_stamina = player.m_maxStamina; return "Stamina refilled.";
                case RemoteAction.RefillEitr: player.m_eitr = player.m_maxEitr; return "Eitr refilled.";
                case RemoteAction.Repair: Repair(player); return "Equipment repaired.";
                case RemoteAction.Teleport: Teleport(destination); return "Teleported to " + destination.ToString("F1") + ".";
                case RemoteAction.LatestDeath:
                    DeathRecord death = CurrentDeathRecords().FirstOrDefault(); if (death == null) throw new InvalidOperationException("No recorded death in this world.");
                    Teleport(new Vector3(death.X, death.Y, death.Z) + Vector3.up); return "Sent to the latest death.";
                case RemoteAction.Return:
                    if (previousPosition == null) throw new InvalidOperationException("No previous teleport position.");
                    Teleport(previousPosition.Value); return "Returned to the previous position.";
                // Position and Deaths change nothing here and only report.
                case RemoteAction.Position: return "Position shared.";
                case RemoteAction.Deaths: return "Shared " + CurrentDeathRecords().Length + " recorded deaths.";
                default: return "Status reported.";
            }
        }
        internal void Header(string text) { GUILayout.Label("== " + text + " =="); }
        internal void Hint(string text) { GUILayout.Label(text); }
        internal void Button(string text, Action action) { if (GUILayout.Button(text)) Run(action); }
        internal void Run(Action action) { try { action(); } catch (Exception error) { Note(error.Message); } }
        internal void Confirm(string text, Action action) { confirmText = text; confirmAction = action; }
        /// <summary>
        /// Every note is logged, but only the latest five stay on screen.
        /// </summary>
        internal void Note(string text) { Logger.LogInfo(text); notes.Add(text); if (notes.Count > 5) notes.RemoveAt(0); }
    }
}
