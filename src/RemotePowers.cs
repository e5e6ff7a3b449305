/*
 * Lets one client ask another online player for permission to toggle that player's shared powers
 * and trigger actions on them through routed RPCs, whatever the distance between them. On the
 * receiving side it tracks at most one controller and one pending requester, hands out a random
 * lease token on approval, and checks that token and the bound character on every command and
 * action packet. On the requesting side it keeps a State per peer and a table of action nonces
 * that are waiting for reports. Tick must run regularly: it re-registers handlers when the routed
 * RPC instance changes and, once a second, expires sessions, requests and unanswered actions.
 * Reset and Dispose end both directions, and Detach removes the handlers again.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VikingAllfather
{
    internal sealed class RemotePowers
    {
        /// <summary>
        /// RPC names registered on the routed RPC instance; both clients must use identical
        /// strings, because handlers are stored by the name's stable hash (see Detach).
        /// </summary>
        private const string Request = "RenroDex_Allfather_ControlRequest_v2";
        private const string Reply = "RenroDex_Allfather_ControlReply_v2";
        private const string Command = "RenroDex_Allfather_Power_v2";
        private const string ActionRpc = "RenroDex_Allfather_Action_v2";
        private const string Report = "RenroDex_Allfather_Report_v2";
        private readonly Plugin plugin;
        /// <summary>
        /// Requester-side view of other players, one State per peer user ID, replaced by For when
        /// that peer's character ID changes.
        /// </summary>
        private readonly Dictionary<long, State> remote = new Dictionary<long, State>();
        /// <summary>
        /// Actions this client sent, keyed by a 32-hex-digit GUID nonce; an entry is removed when a
        /// matching report is parsed or after 10 seconds in Tick.
        /// </summary>
        private readonly Dictionary<string, PendingAction> operations = new Dictionary<string, PendingAction>();
        /// <summary>
        /// Recipient-side time of each sender's last accepted request, used to drop repeat requests
        /// within 10 seconds.
        /// </summary>
        private readonly Dictionary<long, float> requestTimes = new Dictionary<long, float>();
        /// <summary>
        /// Nonces already executed in the current incoming session; EndIncoming clears it, and
        /// OnAction caps it at 512.
        /// </summary>
        private readonly HashSet<string> processedActions = new HashSet<string>();
        private ZRoutedRpc routed;
        /// <summary>
        /// Lease handed to the current controller; empty while no session exists.
        /// </summary>
        private string token = "";
        /// <summary>
        /// Peer IDs of the current controller and pending requester, 0 meaning none; each is bound
        /// to the character ID in the next field.
        /// </summary>
        private long pending, controller;
        private ZDOID controllerCharacter, pendingCharacter;
        /// <summary>
        /// Power mask captured at approval and written back when the session ends with restore.
        /// </summary>
        private int baseline;
        private float lastCommand, pendingAt, lastRosterCheck;

        internal RemotePowers(Plugin plugin) { this.plugin = plugin; }
        /// <summary>
        /// The peer ID is the user part of the character ZDOID; 0 means no character is spawned
        /// yet, and every caller treats 0 as unavailable.
        /// </summary>
        internal static long Peer(ZNet.PlayerInfo info) { return info.m_characterID.IsNone() ? 0L : info.m_characterID.UserID; }
        /// <summary>
        /// Linear scan of the player list; returns null with no network, for peer 0, or when the
        /// peer is not listed.
        /// </summary>
        internal static ZNet.PlayerInfo? Online(long peer)
        {
            if (!ZNet.instance || peer == 0L) return null;
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList()) if (Peer(info) == peer) return info;
            return null;
        }
        /// <summary>
        /// True only while the peer is online on the same character, so a relog onto another
        /// character breaks every binding made to the old one.
        /// </summary>
        private static bool SameOnline(long peer, ZDOID character) { var info = Online(peer); return info != null && info.Value.m_characterID.Equals(character); }
        private static string Name(long peer) { return Online(peer)?.m_name ?? "Offline player"; }

        internal void Tick()
        {
            // Comparing by reference catches both a new network session and a teardown to null;
            // Reset(true) runs before Detach so release and revoke messages still go out through
            // the old instance.
            if (!ReferenceEquals(routed, ZRoutedRpc.instance))
            {
                Reset(true); Detach(); routed = ZRoutedRpc.instance;
                if (routed != null)
                {
                    routed.Register<ZDOID>(Request, OnRequest);
                    routed.Register<int, string, int, ZDOID>(Reply, OnReply);
                    routed.Register<string, int, bool, ZDOID>(Command, OnCommand);
                    routed.Register<ZPackage>(ActionRpc, OnAction);
                    routed.Register<ZPackage>(Report, OnReport);
                }
            }
            float now = Time.realtimeSinceStartup;

            // Roster and timeout checks run at most once per second.
            if (now - lastRosterCheck > 1f)
            {
                lastRosterCheck = now;
                // A controller loses access when they leave, switch character, or send no accepted
                // command for RemoteIdleSeconds; RevokeIncoming also restores the baseline powers.
                if (controller != 0 && (!SameOnline(controller, controllerCharacter) || now - lastCommand > plugin.RemoteIdleSeconds)) { RevokeIncoming(); plugin.Note("Remote control ended: controller left, changed character or permission expired."); }
                // A pending request expires after 60 seconds; a decline (status 2) is sent only if
                // the requester is still on the same character, otherwise the fields are just
                // cleared.
                if (pending != 0 && (!SameOnline(pending, pendingCharacter) || now - pendingAt > 60f)) { if (SameOnline(pending, pendingCharacter) && Player.m_localPlayer) ReplyTo(pending, 2, "", 0); pending = 0; pendingCharacter = default(ZDOID); }
                foreach (State state in remote.Values.ToArray())
                {
                    // ToArray takes a snapshot of the values; states whose player left lose their
                    // lease and their cached death list.
                    if (!SameOnline(state.Peer, state.Character)) { state.Allowed = false; state.Token = ""; state.Status = "Player left or changed character."; state.Deaths = Array.Empty<DeathRecord>(); }
                    else if (!state.Allowed && state.RequestedAt > 0f && now - state.RequestedAt > 10f) { state.RequestedAt = 0f; state.Status = "No response. Both clients need Allfather 0.2.0; routing or permissions may also prevent a reply."; }
                }
                // Actions unanswered after 10 seconds are dropped, so a late report no longer
                // finds its nonce and OnReport ignores it.
                foreach (string key in operations.Where(e => now - e.Value.At > 10f).Select(e => e.Key).ToArray()) { operations.Remove(key); plugin.Note("Remote action timed out; completion is unknown."); }
            }
        }
        /// <summary>
        /// Throws instead of dropping the message, so UI callers get an exception when the peer or
        /// the RPC instance is missing.
        /// </summary>
        private void Send(long peer, string method, params object[] args) { if (peer == 0 || routed == null) throw new InvalidOperationException("Player connection is unavailable."); routed.InvokeRoutedRPC(peer, method, args); }
        /// <summary>
        /// Reuses the State only while the character ID matches; a new character gets fresh state,
        /// which discards the old token, mask and deaths. The name is refreshed on every call.
        /// </summary>
        internal State For(ZNet.PlayerInfo info) { long peer = Peer(info); State state; if (!remote.TryGetValue(peer, out state) || !state.Character.Equals(info.m_characterID)) { state = new State { Peer = peer, Character = info.m_characterID, Name = info.m_name }; remote[peer] = state; } state.Name = info.m_name; return state; }
        internal void RequestControl(ZNet.PlayerInfo info)
        {
            long peer = Peer(info); if (peer == 0 || !SameOnline(peer, info.m_characterID)) throw new InvalidOperationException("Player is still loading or is no longer online.");
            // Clears any previous lease before sending; RequestedAt starts the 10-second
            // no-response timer checked in Tick.
            var state = For(info); state.Allowed = false; state.Token = ""; state.Status = "Waiting for the recipient to allow control in Players."; state.RequestedAt = Time.realtimeSinceStartup;
            Send(peer, Request, info.m_characterID); plugin.Note("Requested global controls from " + info.m_name + ". Distance does not matter.");
        }
        /// <summary>
        /// Status codes used here are 0 pending, 1 approved, 2 declined or unavailable, 3 revoked
        /// and 5 command failed. Each reply carries the local character ID so the requester can
        /// match its State; Player.m_localPlayer must exist.
        /// </summary>
        private void ReplyTo(long peer, int status, string lease, int mask) { Send(peer, Reply, status, lease, mask, Player.m_localPlayer.GetZDOID()); }
        private void OnRequest(long sender, ZDOID target)
        {
            // Requests are ignored unless they target this client's current character and come
            // from another online player.
            Player local = Player.m_localPlayer; var requester = Online(sender); if (!local || requester == null || !local.GetZDOID().Equals(target) || sender == ZNet.GetUID()) return;
            if (!plugin.AllowRemoteRequests) { ReplyTo(sender, 2, "", 0); return; }
            // The existing controller asking again from the same character gets the current lease
            // back and resets the idle timer.
            if (controller == sender && requester.Value.m_characterID.Equals(controllerCharacter)) { lastCommand = Time.realtimeSinceStartup; ReplyTo(sender, 1, token, plugin.SharedPowerMask()); return; }
            // Only one controller and one pending request exist at a time; anyone else is declined
            // straight away.
            if (controller != 0 || (pending != 0 && pending != sender)) { ReplyTo(sender, 2, "", 0); return; }
            // A repeat request from the same sender within 10 seconds is dropped without any
            // reply.
            float last; if (requestTimes.TryGetValue(sender, out last) && Time.realtimeSinceStartup - last < 10f) return;
            requestTimes[sender] = Time.realtimeSinceStartup;
            // The requester is bound to their current character, so a relog before approval makes
            // the request fail in Tick or at confirmation.
            pending = sender; pendingCharacter = requester.Value.m_characterID; pendingAt = Time.realtimeSinceStartup;
            ReplyTo(sender, 0, "", 0); local.Message(MessageHud.MessageType.TopLeft, Name(sender) + " requests global Allfather controls. " + plugin.MenuShortcut + " > Players to respond.");
            plugin.Note("Global control request from " + Name(sender) + ". Distance is not required.");
        }
        private void OnReply(long sender, int status, string receivedToken, int mask, ZDOID character)
        {
            // Replies are accepted only from a peer with a State for the same online character and
            // with a status from 0 to 5.
            State state; if (!remote.TryGetValue(sender, out state) || !state.Character.Equals(character) || !SameOnline(sender, character) || status < 0 || status > 5) return;
            // Approval (1) and failure (5, where the session stays live) must carry a well-formed
            // lease token, otherwise the reply is discarded.
            if ((status == 1 || status == 5) && !RemoteRules.ValidNonce(receivedToken)) return;
            // The mask keeps only the low 11 bits (2047); zeroing RequestedAt stops Tick's
            // no-response message.
            state.Allowed = status == 1 || status == 5; state.Token = state.Allowed ? receivedToken : ""; state.Mask = mask & 2047; state.LastReply = Time.realtimeSinceStartup; state.RequestedAt = 0f;
            state.Status = status == 5 ? "Recipient could not apply the last command." : status == 3 ? "Permission revoked or expired." : status == 2 ? "Recipient declined, disabled requests or already has a controller." : status == 1 ? "Approved worldwide; switches show the recipient's last reported state." : status == 0 ? "Connected; recipient permission pending." : "Unavailable";
            plugin.Note(state.Name + ": " + state.Status);
        }
        /// <summary>
        /// Passes only when the target is the local character, the lease matches the current
        /// controller and token, and the sender is still on the character that was approved.
        /// </summary>
        private bool Authorized(long sender, string supplied, ZDOID target) { Player local = Player.m_localPlayer; return local && target.Equals(local.GetZDOID()) && PowerRules.MatchesLease(sender, controller, supplied, token) && SameOnline(sender, controllerCharacter); }
        private void OnCommand(long sender, string supplied, int ability, bool enabled, ZDOID target)
        {
            if (!Authorized(sender, supplied, target)) return;
            // Ability -1 is the release message sent by DrawFor and Reset; it ends the session and
            // restores the baseline.
            if (ability == -1) { RevokeIncoming(); return; }
            if (!PowerRules.ValidCode(ability) || Player.m_localPlayer.IsDead()) return;
            // With remote powers disabled locally, the session stays open but every command is
            // answered with status 5 and the current mask.
            if (!plugin.AllowRemotePowers) { ReplyTo(sender, 5, token, plugin.SharedPowerMask()); return; }
            // Only commands that reach this point refresh the idle timer; rejected packets never
            // extend a session.
            lastCommand = Time.realtimeSinceStartup;
            try
            {
                plugin.SetSharedPower((SharedPower)ability, enabled);
                ReplyTo(sender, 1, token, plugin.SharedPowerMask()); plugin.Note(Name(sender) + " set " + PowerRules.Label((SharedPower)ability) + " " + (enabled ? "on" : "off") + ".");
            }
            catch (Exception error) { plugin.Note("Remote power failed: " + error.Message); ReplyTo(sender, 5, token, plugin.SharedPowerMask()); }
        }
        /// <summary>
        /// Throws instead of returning null, so a UI action for an unapproved or offline peer fails
        /// with a message.
        /// </summary>
        private State Approved(long peer) { State state; if (!remote.TryGetValue(peer, out state) || !state.Allowed || !SameOnline(peer, state.Character)) throw new InvalidOperationException("An online player with approved Allfather access is required."); return state; }
        /// <summary>
        /// The local mask is not changed here; the toggles move when the reply's mask arrives.
        /// </summary>
        internal void Set(long peer, SharedPower ability, bool enabled) { State state = Approved(peer); Send(peer, Command, state.Token, (int)ability, enabled, state.Character); plugin.Note("Sent " + PowerRules.Label(ability) + " to " + state.Name + " (awaiting report)."); }
        internal void RequestAction(long peer, RemoteAction action, Vector3 destination = default(Vector3), Action<Vector3> positionCallback = null)
        {
            // The world UID binds the request to the current world; OnAction rejects it if the
            // recipient is in a different one.
            State state = Approved(peer); string nonce = Guid.NewGuid().ToString("N"); long world = ZNet.instance.GetWorldUID();
            operations[nonce] = new PendingAction { Peer = peer, World = world, Character = state.Character, At = Time.realtimeSinceStartup, Action = action, PositionCallback = positionCallback };
            // Field order is world, character, token, nonce, action code, destination, and
            // OnAction reads them in exactly this order.
            ZPackage package = new ZPackage(); package.Write(world); package.Write(state.Character); package.Write(state.Token); package.Write(nonce); package.Write((int)action); package.Write(destination);
            Send(peer, ActionRpc, package); plugin.Note("Sent " + action + " request to " + state.Name + ".");
        }
        private void OnAction(long sender, ZPackage pkg)
        {
            // Packets over 4096 bytes are rejected before any read; a truncated or malformed
            // packet ends in the catch below.
            if (pkg == null || pkg.Size() > 4096 || !Player.m_localPlayer) return;
            try
            {
                long world = pkg.ReadLong(); ZDOID target = pkg.ReadZDOID(); string supplied = pkg.ReadString(), nonce = pkg.ReadString(); int code = pkg.ReadInt(); Vector3 destination = pkg.ReadVector3();
                if (!ZNet.instance || world != ZNet.instance.GetWorldUID() || !Authorized(sender, supplied, target) || !RemoteRules.ValidNonce(nonce) || !RemoteRules.ValidAction(code)) return;
                // A duplicate nonce is ignored silently, so a replayed packet cannot run the
                // action twice.
                if (processedActions.Contains(nonce)) return;
                // When 512 nonces have been used, the whole session ends instead of evicting old
                // ones, so the set stays bounded and old nonces stay unusable.
                if (processedActions.Count >= 512) { RevokeIncoming(); plugin.Note("Remote action limit reached; request a fresh control session."); return; }
                processedActions.Add(nonce);
                lastCommand = Time.realtimeSinceStartup; RemoteAction action = (RemoteAction)code; bool ok = true; string info;
                // A failing action still sends a report, with ok false and the exception message
                // as its text.
                try { info = plugin.ExecuteRemoteAction(action, destination); } catch (Exception error) { ok = false; info = error.Message; }
                // Report layout: world, own character, nonce, ok, message cut to 300 characters
                // (OnReport's limit), mask, position flag with an optional position, then a death
                // count followed by tick and position pairs.
                ZPackage answer = new ZPackage(); answer.Write(world); answer.Write(Player.m_localPlayer.GetZDOID()); answer.Write(nonce); answer.Write(ok); answer.Write(info.Length > 300 ? info.Substring(0, 300) : info); answer.Write(plugin.SharedPowerMask());
                bool includePosition = ok && action == RemoteAction.Position; answer.Write(includePosition); if (includePosition) answer.Write(Player.m_localPlayer.transform.position);
                // Death records are included only for a successful Deaths action; otherwise the
                // count is 0.
                DeathRecord[] deaths = ok && action == RemoteAction.Deaths ? plugin.CurrentDeathRecords() : Array.Empty<DeathRecord>(); answer.Write(deaths.Length); foreach (DeathRecord d in deaths) { answer.Write(d.UtcTicks); answer.Write(new Vector3(d.X, d.Y, d.Z)); }
                Send(sender, Report, answer); plugin.Note(Name(sender) + ": " + info);
            }
            catch (Exception error) { plugin.Note("Remote action packet rejected: " + error.GetType().Name); }
        }
        private void OnReport(long sender, ZPackage pkg)
        {
            if (pkg == null || pkg.Size() > 4096 || !ZNet.instance) return;
            try
            {
                long world = pkg.ReadLong(); ZDOID character = pkg.ReadZDOID(); string nonce = pkg.ReadString();
                // The nonce must belong to an outstanding action from this sender with the same
                // character and world, and the sender must still be online on that character.
                PendingAction action; if (!operations.TryGetValue(nonce, out action) || !RemoteRules.AcceptReport(sender, action.Peer, character.Equals(action.Character), world == action.World && world == ZNet.instance.GetWorldUID(), true) || !SameOnline(sender, character)) return;
                bool ok = pkg.ReadBool(); string message = pkg.ReadString(); int mask = pkg.ReadInt(); bool hasPosition = pkg.ReadBool(); Vector3 point = hasPosition ? pkg.ReadVector3() : Vector3.zero; int count = pkg.ReadInt();
                // Any failed check returns with the operation still pending, so it times out in
                // Tick.
                if (message.Length > 300 || !RemoteRules.ValidReportShape(action.Action, ok, hasPosition, count) || (hasPosition && !Rules.ValidDestination(point.x, point.y, point.z))) return;
                List<DeathRecord> deaths = new List<DeathRecord>();
                // One bad record, such as negative ticks or an invalid position, aborts the whole
                // report before anything is applied.
                for (int i = 0; i < count; i++) { long stamp = pkg.ReadLong(); Vector3 d = pkg.ReadVector3(); if (stamp < 0 || stamp > DateTime.MaxValue.Ticks || !Rules.ValidDestination(d.x, d.y, d.z)) return; deaths.Add(new DeathRecord { World = world, UtcTicks = stamp, X = d.x, Y = d.y, Z = d.z }); }
                // The nonce is consumed only after the packet has been fully parsed and checked.
                operations.Remove(nonce);
                // If access ended meanwhile, the report is consumed but changes nothing.
                State state; if (!remote.TryGetValue(sender, out state) || !state.Allowed) return;
                // The cached death list is replaced only by a successful Deaths report; other
                // reports leave it as it is.
                state.Mask = mask & 2047; state.LastReply = Time.realtimeSinceStartup; state.Status = (ok ? "Recipient report: " : "Recipient rejected: ") + message; if (ok && action.Action == RemoteAction.Deaths) state.Deaths = deaths.ToArray();
                plugin.Note(state.Name + ": " + state.Status);
                // Runs after the state update; for "Teleport me to" this opens a confirmation with
                // the reported point.
                if (ok && hasPosition && action.PositionCallback != null) action.PositionCallback(point);
            }
            catch (Exception error) { plugin.Note("Remote report rejected: " + error.GetType().Name); }
        }
        /// <summary>
        /// IMGUI code drawn every frame while the menu is open; requester is captured so the
        /// buttons act on the request that was shown.
        /// </summary>
        internal void DrawIncoming()
        {
            if (pending != 0)
            {
                long requester = pending; plugin.Header("Incoming global-control request"); plugin.Hint(Name(requester) + " requests powers, healing/refills, repair and teleport controls from anywhere on this server. Approval also permits explicit requests for your position and last three recorded death locations. One controller; idle expiry is configurable. You can revoke at any time.");
                plugin.Button("Review and allow", () => plugin.Confirm("Allow " + Name(requester) + " global power/action controls and requested position/death-history sharing for this session?", () => {
                    // Checked again inside the confirmation, because the dialog can outlive the
                    // request through expiry, a relog or a new request.
                    if (pending != requester || !SameOnline(requester, pendingCharacter)) throw new InvalidOperationException("Request is no longer available.");
                    // The baseline is captured before the controller gets a fresh token, so
                    // revoking restores the switches as they were before this session.
                    baseline = plugin.SharedPowerMask(); controller = requester; controllerCharacter = pendingCharacter; pending = 0; token = Guid.NewGuid().ToString("N"); lastCommand = Time.realtimeSinceStartup; ReplyTo(controller, 1, token, baseline);
                    plugin.Note("Allowed global controls from " + Name(controller) + ".");
                }));
                plugin.Button("Decline", () => { pending = 0; ReplyTo(requester, 2, "", 0); });
            }
            if (controller != 0)
            {
                // Remaining idle time is clamped at 0; with 300 idle seconds and a last command
                // 120 seconds ago it shows "180".
                plugin.Header("Access granted to " + Name(controller)); plugin.Hint("Idle expiry: " + Mathf.Max(0f, plugin.RemoteIdleSeconds - (Time.realtimeSinceStartup - lastCommand)).ToString("0") + " seconds. Reset powers also revokes.");
                plugin.Button("Revoke and restore my previous power switches", () => RevokeIncoming());
            }
        }
        internal void DrawFor(ZNet.PlayerInfo info)
        {
            // Peer 0 means the character is not spawned yet, so For and any send are skipped.
            long peer = Peer(info); if (peer == 0) { plugin.Hint("Player character is still loading."); return; }
            State state = For(info); plugin.Header("Worldwide cooperative controls"); plugin.Hint("Distance-independent. Both clients require Allfather 0.2.0 and the recipient's approval. No server plugin. " + state.Status);
            if (!state.Allowed) { plugin.Button("Connect / request controls", () => RequestControl(info)); return; }
            plugin.Hint("Last recipient report: " + Mathf.Max(0f, Time.realtimeSinceStartup - state.LastReply).ToString("0") + " seconds ago.");
            // The selected tab is kept in the State so it persists across frames.
            state.Panel = GUILayout.SelectionGrid(state.Panel, new[] { "Powers", "Recovery", "Travel", "Death history" }, 4, GUILayout.Height(32f));
            if (state.Panel == 0) foreach (SharedPower power in Enum.GetValues(typeof(SharedPower)))
                {
                    // Each SharedPower value is a bit index into the reported mask; a value of 3
                    // reads bit 8 (1 << 3).
                    bool old = (state.Mask & (1 << (int)power)) != 0;
                    bool next = GUILayout.Toggle(old, "  " + PowerRules.Label(power), GUILayout.Height(28f));
                    // The toggle falls back to the reported mask next frame until a reply with the
                    // new mask arrives.
                    if (next != old) plugin.Run(() => Set(peer, power, next));
                }
            else if (state.Panel == 1)
            {
                plugin.Header("Recovery"); Row(() => RequestAction(peer, RemoteAction.Heal), "Heal", () => RequestAction(peer, RemoteAction.RefillStamina), "Refill stamina"); Row(() => RequestAction(peer, RemoteAction.RefillEitr), "Refill eitr", () => RequestAction(peer, RemoteAction.Repair), "Repair equipment");
            }
            else if (state.Panel == 2)
            {
                // Destination is two units to the local player's right and one unit up, read when
                // the confirmation is accepted.
                plugin.Header("Travel"); plugin.Button("Bring " + info.m_name + " to me", () => plugin.Confirm("Teleport " + info.m_name + " next to your character?", () => { Player local = Player.m_localPlayer; RequestAction(peer, RemoteAction.Teleport, local.transform.position + local.transform.right * 2f + Vector3.up); }));
                // A round trip: Position asks for the recipient's location, and the callback runs
                // from OnReport with the checked point.
                plugin.Button("Teleport me to " + info.m_name, () => RequestAction(peer, RemoteAction.Position, default(Vector3), point => plugin.Confirm("Teleport to " + info.m_name + "'s reported position " + point.ToString("F1") + "? Terrain is not checked.", () => plugin.Teleport(point + Vector3.up)))); plugin.Button("Send player to coordinates", () => { Vector3 point = plugin.CoordinateTarget(); plugin.Confirm("Send " + info.m_name + " to " + point.ToString("F1") + "?", () => RequestAction(peer, RemoteAction.Teleport, point)); });
                plugin.Button("Send player to their latest death", () => plugin.Confirm("Send " + info.m_name + " to their own latest recorded death in this world? The grave may no longer exist.", () => RequestAction(peer, RemoteAction.LatestDeath))); plugin.Button("Return player to their previous teleport position", () => plugin.Confirm("Return " + info.m_name + " to their own previous teleport position?", () => RequestAction(peer, RemoteAction.Return)));
                foreach (KeyValuePair<string, Vector3> bookmark in plugin.SavedDestinations()) plugin.Button("Send to bookmark: " + bookmark.Key, () => plugin.Confirm("Send " + info.m_name + " to " + bookmark.Key + "? Check that this bookmark is for the current world.", () => RequestAction(peer, RemoteAction.Teleport, bookmark.Value)));
            }
            else
            {
                plugin.Header("Their recorded deaths"); plugin.Button("Request their last three death locations", () => RequestAction(peer, RemoteAction.Deaths));
                foreach (DeathRecord death in state.Deaths)
                {
                    // UtcTicks of 0 is shown as an unknown time; other values are converted from
                    // UTC to local time.
                    Vector3 point = new Vector3(death.X, death.Y, death.Z); plugin.Hint(point.ToString("F1") + " / " + (death.UtcTicks == 0 ? "Time unknown" : new DateTime(death.UtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("g"))); Row(() => plugin.Confirm("Send player to this shared death location?", () => RequestAction(peer, RemoteAction.Teleport, point + Vector3.up)), "Send player", () => plugin.Confirm("Teleport to this shared death location?", () => plugin.Teleport(point + Vector3.up)), "Go there");
                }
            }
            // Release sends ability -1; the local State stays Allowed until the recipient's status
            // 3 reply arrives.
            plugin.Button("Refresh reported power state", () => RequestAction(peer, RemoteAction.Status)); plugin.Button("Release control and restore their prior power switches", () => Send(peer, Command, state.Token, -1, false, state.Character));
        }
        private void Row(Action left, string leftText, Action right, string rightText) { GUILayout.BeginHorizontal(); plugin.Button(leftText, left); plugin.Button(rightText, right); GUILayout.EndHorizontal(); }
        internal void Reset(bool restore)
        {
            EndIncoming(restore);
            // Releases for outgoing sessions are best effort and errors are swallowed, since the
            // peers may already be gone; the tables are then cleared.
            foreach (State state in remote.Values.Where(s => s.Allowed).ToArray()) try { Send(state.Peer, Command, state.Token, -1, false, state.Character); } catch { }
            remote.Clear();
            operations.Clear();
            requestTimes.Clear();
        }
        internal void RevokeIncoming() { EndIncoming(true); }
        private void EndIncoming(bool restore)
        {
            // Fields are cleared first, so commands arriving during restoration fail Authorized.
            long oldController = controller, oldPending = pending; controller = pending = 0; token = ""; controllerCharacter = pendingCharacter = default(ZDOID); processedActions.Clear();
            // Each power is restored on its own from bit i of the baseline, so one failure does
            // not stop the others.
            if (restore && oldController != 0 && Player.m_localPlayer) for (int i = 0; i < PowerRules.Count; i++) try { plugin.SetSharedPower((SharedPower)i, (baseline & (1 << i)) != 0); } catch (Exception error) { plugin.Note("Power restoration failed: " + error.Message); }
            // A former controller gets status 3 (revoked); if there was none, a former pending
            // requester gets status 2.
            if (oldController != 0 && routed != null && Player.m_localPlayer) try { ReplyTo(oldController, 3, "", 0); } catch { }
            else if (oldPending != 0 && routed != null && Player.m_localPlayer) try { ReplyTo(oldPending, 2, "", 0); } catch { }
        }
        /// <summary>
        /// Reset(false) ends all sessions but leaves local power switches as they are.
        /// </summary>
        internal void Dispose() { Reset(false); Detach(); }
        private void Detach()
        {
            if (routed == null) return;
            // The field is read by reflection; each entry is removed by the stable hash of its RPC
            // name.
            IDictionary table = AccessTools.Field(typeof(ZRoutedRpc), "m_functions").GetValue(routed) as IDictionary;
            foreach (string name in new[] { Request, Reply, Command, ActionRpc, Report }) if (table != null) table.Remove(name.GetStableHashCode());
            routed = null;
        }
        /// <summary>
        /// Requester-side record for one peer; Mask, Status and Deaths reflect the recipient's last
        /// accepted reply or report.
        /// </summary>
        internal sealed class State { internal long Peer; internal ZDOID Character; internal string Name = "", Token = "", Status = "Not connected"; internal bool Allowed; internal int Mask; internal int Panel; internal float RequestedAt, LastReply; internal DeathRecord[] Deaths = Array.Empty<DeathRecord>(); }
        /// <summary>
        /// An outstanding outgoing action, with the peer, world and character its report must match
        /// and the time used for the 10-second timeout.
        /// </summary>
        private sealed class PendingAction { internal long Peer, World; internal ZDOID Character; internal float At; internal RemoteAction Action; internal Action<Vector3> PositionCallback; }
    }
}
