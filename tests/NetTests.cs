/*
 * Runs a host and a joining client inside one process and checks what crosses between them: the
 * hello, the rules, the god switch, the boat call and a heal. As is the only way the tests change
 * sides. It points InstanceFinder and Player.LocalPlayer at one peer and steps the loop.
 * Assertions read whichever side was made current last, so the order of As calls decides what each
 * check sees.
 */
using FishNet;
using FishNet.Managing;
using KingFishersIslandTools.Core;
using KingFishersIslandTools.Features;
using KingFishersIslandTools.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace KingFishersIslandTools.Tests
{
    public class NetTests
    {
        /// <summary>From here on this process runs the game of the given peer and player.</summary>
        private static void As(NetworkManager net, Player me)
        {
            InstanceFinder.NetworkManager = net;
            Player.LocalPlayer = me;
            // Two loop steps follow each switch; the asserts after every As call depend on them
            // for the other side's messages to have been handled.
            Loop.Run(2);
        }

        private static void FlipGod()
        {
            World.Tab("Options");
            World.Click(World.Open(), "OptionsPage", "God", "Switch");
        }

        [Fact]
        public void HostAndClientTradeHelloPerksRulesBoatAndHeal()
        {
            Player host = World.Host();
            NetworkManager hostNet = InstanceFinder.NetworkManager;
            Switches.Set(Row.God, false);

            // The client's own game joins the host's session; its player's arrival says hello.
            Player guest = Game.Join(hostNet, 7201, "Skipper", out NetworkManager peer);
            // Before any loop step the client has had no answer from the host, so the session is
            // not yet online.
            Assert.False(Session.FunctionsOnline);

            As(hostNet, host);
            As(peer, guest);
            Assert.True(Session.FunctionsOnline);
            // The host allows every perk, so the rules the client receives equal Session.AllPerks.
            Assert.Equal(Session.AllPerks, Session.OwnRules);

            FlipGod();
            As(hostNet, host);
            Assert.True(Ledger.Has(guest, 1));
            guest.Vitals.TakeDamage(40f);
            // On the host the guest's god switch now holds, so 40 damage leaves health at 100.
            Assert.Equal(100f, guest.Vitals.Health);

            As(peer, guest);
            FlipGod();
            guest.transform.position = new Vector3(20f, 0f, 20f);
            World.Press(Key.J);
            As(hostNet, host);
            Assert.False(Ledger.Has(guest, 1));
            Vector3 boat = BoatManager.Boat.HiddenPhysicsRig.position;
            // The height is zeroed first, so only horizontal distance counts: 36 squared means the
            // boat lies 6 units from the guest at (20, 0, 20), checked to 3 decimal places.
            Assert.Equal(36f, (new Vector3(boat.x, 0f, boat.z) - guest.transform.position).sqrMagnitude, 3);

            guest.Vitals.TakeDamage(40f);
            As(peer, guest);
            World.Tab("Players");
            // Chip 2 in a row's Actions is the heal action; the host then sees the guest back at
            // 100.
            World.Click(World.Find(World.Find(World.Open(), "PlayersPage", "List").GetChild(1), "Actions").GetChild(2));
            As(hostNet, host);
            Assert.Equal(100f, guest.Vitals.Health);
        }

        [Fact]
        public void NoteFromAConnectionWithNoPlayerIsIgnored()
        {
            Player host = World.Host();
            host.Vitals.TakeDamage(40f);
            PlayerManager.Remove(World.Guest(7301, "Stranger", out NetworkManager stranger));
            // The note names the host as heal target, but it comes from a connection whose player
            // has been removed, so after two steps health stays at 100 - 40 = 60.
            stranger.ClientManager.Broadcast(new IslandNote { Kind = IslandNote.Heal, Value = host.ObjectId });
            Loop.Run(2);
            Assert.Equal(60f, host.Vitals.Health);
        }
    }
}
