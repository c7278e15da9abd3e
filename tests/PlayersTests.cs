/*
 * Presses the per-player action chips on the viewer's Players page and checks their effects on the
 * game. It also checks that join and leave notices appear on screen and that a leaver's ledger
 * entry is cleared. Press opens the Players tab and clicks chip `chip` of list row `row`; the
 * constants give each chip's index inside a row's Actions. Rows follow the player list, so after a
 * kick the remaining rows shift up.
 */
using System.Linq;
using System.Reflection;
using FishNet.Managing;
using KingFishersIslandTools.Features;
using UnityEngine;
using Xunit;

namespace KingFishersIslandTools.Tests
{
    public class PlayersTests
    {
        /// <summary>
        /// Chip indices within a row's Actions, in order: teleport me to them, bring them to me,
        /// heal, revive, kick, ban.
        /// </summary>
        private const int MeTo = 0, ToMe = 1, Heal = 2, Revive = 3, Kick = 4, Ban = 5;

        private static void Press(int row, int chip)
        {
            World.Tab("Players");
            Transform list = World.Find(World.Open(), "PlayersPage", "List");
            World.Click(World.Find(list.GetChild(row), "Actions").GetChild(chip));
        }

        [Fact]
        public void PlayersTabActionsReachTheGame()
        {
            Player me = World.Host();
            Player guest = World.Guest(7002, "Gull Watcher", out _);
            Player other = World.Guest(7003, "Deckhand", out NetworkManager otherPeer);
            guest.transform.position = new Vector3(10f, 0f, 10f);

            Press(1, MeTo);
            // MeTo places the host 1.2 units behind the target on z: the guest at (10, 0, 10) puts
            // the host at (10, 0, 8.8).
            Assert.Equal(new Vector3(10f, 0f, 8.8f), me.transform.position);

            Press(1, ToMe);
            // ToMe does the reverse, placing the guest 1.2 units ahead of the host on z.
            Assert.Equal(me.transform.position + new Vector3(0f, 0f, 1.2f), guest.transform.position);

            guest.Vitals.TakeDamage(60f);
            Press(1, Heal);
            Assert.Equal(100f, guest.Vitals.Health);

            guest.Dying.ServerDie();
            Press(1, Revive);
            Assert.Equal(100f, guest.Vitals.Health);

            Press(1, Kick);
            Assert.False(guest.Owner.IsActive);
            // A kick deactivates the connection but does not add a ban.
            Assert.False(PlayerFunctions.IsBanned(guest.SteamID));

            // The kicked player's row is gone, so the next player moves up.
            Press(1, Ban);
            Assert.False(other.Owner.IsActive);
            Assert.True(PlayerFunctions.IsBanned(other.SteamID));

            // The banned player's next try at joining is turned away at the lobby.
            SteamLobbyAuthenticator gate = new GameObject("Gate").AddComponent<SteamLobbyAuthenticator>();
            // The same arguments as the banned Deckhand give a fresh connection with that player's
            // identity.
            World.Guest(7003, "Deckhand", out NetworkManager again);
            // OnRemoteConnection is private, so it is called through reflection to run the lobby
            // check directly on this connection.
            typeof(SteamLobbyAuthenticator).GetMethod("OnRemoteConnection", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(gate, new object[] { again.ClientManager.Connection });
            Assert.Empty(gate.Accepted);
            Assert.Contains("banned", gate.Rejected[again.ClientManager.Connection]);
        }

        private static string[] Notices()
        {
            // Finds the notice canvas by its object name and lists the active cards, each as its
            // Name text, a space, then its Word text.
            Transform canvas = GameObject.Find("King Fisher's Island Tools Notices").transform;
            return canvas.Cast<Transform>().Where(card => card.gameObject.activeSelf)
                .Select(card => World.Text(card, "Name") + " " + World.Text(card, "Word")).ToArray();
        }

        [Fact]
        public void JoinAndLeaveAreNoticedAndTheLeaverLeavesTheLedger()
        {
            World.Host();
            Player guest = World.Guest(7501, "Netmaker", out _);
            // Right after the join exactly one card is active.
            Assert.Equal(new[] { "Netmaker joined" }, Notices());

            Ledger.Set(guest.SteamID, 2);
            guest.Vitals.LowerFullness(30f);
            // With ledger entry 2 set for the guest, fullness does not drop, which shows the entry
            // is live before the leave.
            Assert.Equal(100f, guest.Vitals.Fullness);
            PlayerManager.Remove(guest);
            Loop.Run(2);
            Assert.Contains("Netmaker left", Notices());
            Assert.False(Ledger.Has(guest, 2));
        }
    }
}
