/*
 * Drives the remote-control feature end to end through routed calls, with the test playing Bob and
 * Carol as peers 7 and 8 while Alice is the local player. Join starts the host, records every
 * outgoing routed call in sent instead of sending it, and registers both peers. Call then injects
 * an incoming call from Bob and advances one frame. The helpers read Alice's newest reply or
 * report to a target and keep the token, mask, ok flag and message in fields that later steps
 * reuse. Grant must run before any command or action, because it obtains the token those calls
 * carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static VikingAllfather.Tests.Host;
namespace VikingAllfather.Tests
{
    /// <summary>
    /// The test stands in for Bob and Carol at the routed-call level.
    /// </summary>
    public class RemoteTests
    {
        /// <summary>
        /// These are the five routed method names. Last matches sent calls by each name's stable
        /// hash, so it finds a call only if the plugin sends it under exactly this name.
        /// </summary>
        private const string Request = "RenroDex_Allfather_ControlRequest_v2", Reply = "RenroDex_Allfather_ControlReply_v2", Command = "RenroDex_Allfather_Power_v2", Act = "RenroDex_Allfather_Action_v2", Report = "RenroDex_Allfather_Report_v2";
        private const long Bob = 7, Carol = 8;
        /// <summary>
        /// Every routed call Alice sends is kept here in order, so Last can search backwards from
        /// the newest.
        /// </summary>
        private readonly List<(long Target, int Method, ZPackage Call)> sent = new List<(long, int, ZPackage)>();
        private Player alice;
        /// <summary>
        /// Status refreshes token from each reply, and Ask and Command calls then carry it. message
        /// holds the text of the last report that Ask read.
        /// </summary>
        private string token, message;
        private int mask;
        private bool ok;
        private ZDOID Alice => alice.GetZDOID();
        private void Join(bool freshSettings = true)
        {
            // Replaces sending with recording, so every outgoing routed call lands in sent for
            // later assertions.
            alice = Start(freshSettings: freshSettings); ZRoutedRpc.instance.m_send = (target, method, call) => sent.Add((target, method, call));
            // Bob and Carol become connected players whose character ids sit on their own peer
            // ids. Removing Bob's entry later simulates him leaving.
            ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Bob", m_characterID = new ZDOID(Bob, 1) }); ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Carol", m_characterID = new ZDOID(Carol, 1) });
        }
        /// <summary>
        /// Hands the True and False forms of the setting to Set, then rejoins without fresh
        /// settings, so the new host starts with the setting as Set left it.
        /// </summary>
        private void Restart(string setting) { Set(setting + "True", setting + "False"); Join(false); }
        private void Call(string method, params object[] parameters) { ZRoutedRpc.instance.HandleRoutedRPC(Bob, method, parameters); Frame(); }
        /// <summary>
        /// Returns the newest call to the target with this method's hash. LINQ Last throws if no
        /// call matches, so the test fails there when Alice never sent one.
        /// </summary>
        private ZPackage Last(string method, long target = Bob) { return sent.Last(call => call.Method == method.GetStableHashCode() && call.Target == target).Call; }
        /// <summary>
        /// Reads from a copy of the bytes, so the stored reply can be read again by a later Status.
        /// A reply holds the status, then the token, then the mask.
        /// </summary>
        private int Status(long target = Bob) { ZPackage reply = new ZPackage(Last(Reply, target).GetArray()); int status = reply.ReadInt(); token = reply.ReadString(); mask = reply.ReadInt(); return status; }
        /// <summary>
        /// Advances Frame by 11 before asking, then walks Alice's UI through allowing Bob. Every
        /// later step relies on status 1 and the fresh token this leaves behind.
        /// </summary>
        private void Grant() { Frame(11f); Call(Request, Alice); Open("Players"); Click("Review and allow"); Click("Confirm"); Assert.Equal(1, Status()); }
        /// <summary>
        /// Asks Alice for an action; her report is read up to its mask, and null means she sent none.
        /// </summary>
        private ZPackage Ask(RemoteAction action, Vector3 destination = default(Vector3), string nonce = null, long world = 0)
        {
            // The call holds the world id, Alice's character id, the token, a nonce, the action
            // code and the destination. A world of 0 means the current world, and a null nonce
            // becomes a fresh 32-character Guid in "N" form.
            ZPackage call = new ZPackage(); call.Write(world == 0 ? ZNet.instance.GetWorldUID() : world); call.Write(Alice); call.Write(token); call.Write(nonce ?? Guid.NewGuid().ToString("N")); call.Write((int)action); call.Write(destination);
            // If sent.Count is unchanged after the call, Alice sent nothing back, and Ask returns
            // null for that rejected action.
            int count = sent.Count; Call(Act, call); if (sent.Count == count) return null;
            // The report is nested inside the routed package. Skipping the world, character id and
            // nonce leaves the package just after the mask, so callers read the action's payload
            // next.
            ZPackage report = Last(Report).ReadPackage(); report.ReadLong(); report.ReadZDOID(); report.ReadString(); ok = report.ReadBool(); message = report.ReadString(); mask = report.ReadInt(); return report;
        }
        private void Answer(string nonce, bool position)
        {
            // Builds Bob's report for the nonce: the current world, Bob's character, ok true, the
            // message "Here.", mask 1, then a flag telling whether a position follows.
            ZPackage report = new ZPackage(); report.Write(ZNet.instance.GetWorldUID()); report.Write(new ZDOID(Bob, 1)); report.Write(nonce); report.Write(true); report.Write("Here."); report.Write(1); report.Write(position);
            // The trailing 0 comes after the optional position. With position false the report
            // carries no coordinates, and the test checks that such a report is not shown.
            if (position) report.Write(new Vector3(30f, 0f, 30f)); report.Write(0); Call(Report, report); Frame();
        }
        /// <summary>
        /// Reads the nonce of the newest action sent to Bob, skipping the world, character id and
        /// token in the same order Ask writes them.
        /// </summary>
        private string Nonce() { ZPackage call = Last(Act).ReadPackage(); call.ReadLong(); call.ReadZDOID(); call.ReadString(); return call.ReadString(); }
        [Fact]
        public void RequestsAreAllowedDeclinedOrIgnored()
        {
            // A first request gets status 0 and a HUD message that points Alice to the Players
            // tab.
            Join(); Call(Request, Alice); Assert.Equal(0, Status()); Assert.EndsWith("F7 > Players to respond.", MessageHud.instance.m_messages.Last());
            Open("Players"); Click("Decline"); Assert.Equal(2, Status());
            // After a decline, a repeat request from Bob gets no reply at all.
            int count = sent.Count; Call(Request, Alice); Assert.Equal(count, sent.Count);
            // While Bob holds control, Carol's request is answered with 2, the same code a decline
            // gives.
            Grant(); ZRoutedRpc.instance.HandleRoutedRPC(Carol, Request, Alice); Assert.Equal(2, Status(Carol));
            // With AllowRequests turned off, requests get 2 without Alice doing anything.
            Restart("AllowRequests = "); Call(Request, Alice); Assert.Equal(2, Status());
        }
        [Fact]
        public void CommandsSwitchPowersUnlessDisabled()
        {
            // Power code 0 switches god mode on, and the reply returns status 1 with mask 1.
            Join(); Grant(); Call(Command, token, 0, true, Alice); Assert.True(alice.m_godMode); Assert.Equal(1, Status()); Assert.Equal(1, mask);
            // A command carrying a token other than the leased one is ignored, so fly stays off.
            Call(Command, new string('0', 32), 1, true, Alice); Assert.False(alice.m_debugFly);
            // With AllowPowers off, even a granted lease cannot switch powers, and the reply is 5.
            Restart("AllowPowers = "); Grant(); Call(Command, token, 0, true, Alice); Assert.False(alice.m_godMode); Assert.Equal(5, Status());
        }
        [Fact]
        public void ActionsRecoverMoveAndShareDeaths()
        {
            // Alice dies at (5, 0, 5) and respawns before control is granted, so her death list
            // holds exactly one entry.
            Join(); alice.transform.position = new Vector3(5f, 0f, 5f); alice.SetHealth(0f); Game.instance.RequestRespawn(); Grant();
            ItemDrop.ItemData club = alice.GetInventory().GetItem("Club"); alice.m_health = alice.m_stamina = alice.m_eitr = club.m_durability = 1f;
            foreach (RemoteAction action in new[] { RemoteAction.Heal, RemoteAction.RefillStamina, RemoteAction.RefillEitr, RemoteAction.Repair }) Ask(action);
            // Each recovery action raises its value from 1 back to 100.
            Assert.Equal(new[] { 100f, 100f, 100f, 100f }, new[] { alice.m_health, alice.m_stamina, alice.m_eitr, club.m_durability });
            // Return moves Alice back to x 0, where she stood before the teleport.
            Ask(RemoteAction.Teleport, new Vector3(10f, 0f, 10f)); Assert.Equal(10f, alice.transform.position.x); Ask(RemoteAction.Return); Assert.Equal(0f, alice.transform.position.x);
            // x 20000 is refused with ok false and an outside-the-world message. The Position
            // payload begins with a true flag.
            Ask(RemoteAction.Teleport, new Vector3(20000f, 0f, 0f)); Assert.False(ok); Assert.Contains("outside the world", message); Assert.True(Ask(RemoteAction.Position).ReadBool());
            // The Deaths payload holds a flag and a count, then a long and a position for each
            // death. The one record is the death at (5, 0, 5) from the start.
            ZPackage deaths = Ask(RemoteAction.Deaths); deaths.ReadBool(); Assert.Equal(1, deaths.ReadInt()); deaths.ReadLong(); Assert.Equal(new Vector3(5f, 0f, 5f), deaths.ReadVector3());
            // LatestDeath places Alice one unit above the recorded y.
            Ask(RemoteAction.LatestDeath); Assert.Equal(new Vector3(5f, 1f, 5f), alice.transform.position);
        }
        [Fact]
        public void ActionsRunOnceInThisWorldWithTheLease()
        {
            Join(); Grant(); string nonce = Guid.NewGuid().ToString("N");
            // A reused nonce and a different world id each get no report.
            Assert.NotNull(Ask(RemoteAction.Status, nonce: nonce)); Assert.Null(Ask(RemoteAction.Status, nonce: nonce)); Assert.Null(Ask(RemoteAction.Status, world: 5));
            // A token that does not match the lease gets no report either.
            token = new string('0', 32); Assert.Null(Ask(RemoteAction.Status));
        }
        [Fact]
        public void ControlEndsAndRestoresAlicesSwitches()
        {
            // God mode was on before control began, so both remote changes, god mode off and fly
            // on, should be undone when control ends.
            Join(); alice.m_godMode = true; Grant(); Call(Command, token, 0, false, Alice); Call(Command, token, 1, true, Alice);
            Click("Revoke"); Assert.True(alice.m_godMode); Assert.False(alice.m_debugFly); Assert.Equal(3, Status());
            // A command with code -1 also ends control with status 3.
            Grant(); Call(Command, token, -1, false, Alice); Assert.Equal(3, Status());
            // Reset powers in Alice's UI ends control and turns god mode off, whereas Revoke had
            // restored it.
            Grant(); Open("Powers"); Click("Reset powers"); Assert.Equal(3, Status()); Assert.False(alice.m_godMode);
            // Advancing Frame by 301 with no activity ends the lease.
            Grant(); Frame(301f); Frame(); Assert.Equal(3, Status());
            // Dropping Bob from the player list ends his lease.
            Grant(); ZNet.instance.m_players.RemoveAt(1); Frame(2f); Assert.Equal(3, Status());
            // Carol's request, left unanswered past Frame(61f), is answered with 2.
            ZRoutedRpc.instance.HandleRoutedRPC(Carol, Request, Alice); Frame(61f); Frame(); Assert.Equal(2, Status(Carol));
        }
        [Fact]
        public void AliceControlsBobThroughHisReports()
        {
            // Here Alice is the controller. Bob's reply of 1 with a token of 'b' characters opens
            // a session, after which clicking God mode sends a command to Bob.
            Join(); Open("Players"); Click("Bob"); Click("Connect"); Call(Reply, 1, new string('b', 32), 0, new ZDOID(Bob, 1)); Click("God mode"); Assert.NotNull(Last(Command));
            // A Refresh left unanswered past Frame(11f) shows a time-out, and Bob's late answer is
            // then not displayed.
            Click("Refresh"); string nonce = Nonce(); Frame(11f); Frame(); Assert.True(Shows("timed out")); Answer(nonce, false); Assert.False(Shows("Here."));
            // Clicks the last control labelled Travel when more than one is on screen.
            GUI.Click(GUI.Controls.Last(control => control.Text == "Travel").Number); Frame(); Frame(); Click("Teleport me to Bob"); nonce = Nonce();
            // An answer without a position neither shows nor moves Alice. The same nonce with a
            // position is still accepted, and after Confirm she lands one unit above Bob's
            // reported point.
            Answer(nonce, false); Assert.False(Shows("Here.")); Answer(nonce, true); Click("Confirm"); Assert.Equal(new Vector3(30f, 1f, 30f), alice.transform.position);
        }
    }
}
