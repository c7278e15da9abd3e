/*
 * Hooks key presses, server start and stop, player-count changes and two stats preferences in
 * Start, and removes the same handlers in OnDestroy. When a session starts, the panel is shut and
 * the link wired; with allow-all, perks, the gull setting and rules are then shared before
 * arrivals refresh. When a session ends, each piece of session state is cleared. A player-count
 * change refreshes arrivals, then with allow-all shares perks and trims the ledger to those
 * present, and otherwise greets once. Each session handler catches and logs its own exceptions, so
 * an error skips only the rest of that handler.
 */
using System;
using KingFishersIslandTools.Features;
using KingFishersIslandTools.Net;
using KingFishersIslandTools.Ui;
using UnityEngine;

namespace KingFishersIslandTools.Core
{
    /// <summary>
    /// Owns the keys and the session, then tells the wire and the features
    /// what changed.
    /// </summary>
    internal sealed class IslandHub : MonoBehaviour
    {
        private void Start()
        {
            Words.Resolve();
            Marks.Register();
            Keys.Start();
            Keys.ViewerPressed += OnViewerKey;
            Keys.BoatPressed += OnBoatKey;
            Server.OnServerStarted += OnSessionStart;
            Server.OnServerStopped += OnSessionEnd;
            PlayerManager.OnPlayerAmountChange += OnPlayersChanged;
            Prefs.ShowStats.SettingChanged += OnStatsChanged;
            Prefs.StatsSize.SettingChanged += OnStatsSized;
            StatsBox.Apply();
        }

        /// <summary>
        /// Removes the same handlers Start added, so a destroyed hub gets no more calls.
        /// </summary>
        private void OnDestroy()
        {
            Keys.ViewerPressed -= OnViewerKey;
            Keys.BoatPressed -= OnBoatKey;
            Server.OnServerStarted -= OnSessionStart;
            Server.OnServerStopped -= OnSessionEnd;
            PlayerManager.OnPlayerAmountChange -= OnPlayersChanged;
            Prefs.ShowStats.SettingChanged -= OnStatsChanged;
            Prefs.StatsSize.SettingChanged -= OnStatsSized;
            Keys.Stop();
            OptionsViewer.Shut();
        }

        private static void OnSessionStart()
        {
            try
            {
                OptionsViewer.Shut();
                Link.Wire();

                if (Session.AllFunctions)
                {
                    Switches.SharePerks();
                    Gulls.Apply(Prefs.BlockGulls.Value);
                    Link.ShareRules();
                }

                // Whoever is already aboard counts as having arrived.
                Arrivals.Refresh();
                // Called last in each handler, after all session state has changed.
                Session.Touch();
            }
            catch (Exception ex)
            {
                IslandPlugin.Log.LogWarning("Session start: " + ex.Message);
            }
        }

        private static void OnSessionEnd()
        {
            try
            {
                OptionsViewer.Shut();
                Ledger.Clear();
                Gulls.Release();
                Session.Forget();
                Link.Reset();
                Arrivals.Reset();
                PlayerFunctions.SessionEnded();
                OwnCatch.Clear();
                Session.Touch();
            }
            catch (Exception ex)
            {
                IslandPlugin.Log.LogWarning("Session end: " + ex.Message);
            }
        }

        private static void OnPlayersChanged()
        {
            try
            {
                Arrivals.Refresh();
                if (Session.AllFunctions)
                {
                    Switches.SharePerks();
                    Ledger.KeepOnly(Arrivals.LastPresent);
                }
                else
                {
                    Link.GreetOnce();
                }
                PlayerFunctions.Tidy();
                Session.Touch();
            }
            catch (Exception ex)
            {
                IslandPlugin.Log.LogWarning("Player list: " + ex.Message);
            }
        }

        private static void OnStatsChanged(object sender, EventArgs args)
        {
            StatsBox.Apply();
        }

        private static void OnStatsSized(object sender, EventArgs args)
        {
            StatsBox.Resize(Prefs.StatsSize.Value);
        }

        private static void OnViewerKey()
        {
            // While the panel is open, the key goes to the panel whatever the game state or chat.
            if (OptionsViewer.IsOpen)
            {
                OptionsViewer.ViewerKeyPressed();
                return;
            }

            // Opening is allowed only at the title or in the world, and not while chat is being
            // typed.
            if (!Session.AtTitle && !Session.InWorld) { return; }
            if (ChatManager.IsTyping) { return; }
            OptionsViewer.Show();
        }

        private static void OnBoatKey()
        {
            Player me = Session.Me;
            if (!Session.InWorld) { return; }
            if (me == null || !Session.FunctionsOnline) { return; }

            // With the panel open, only typing in the panel blocks the boat key; with it shut, the
            // player's own input block does.
            if (OptionsViewer.IsOpen)
            {
                if (OptionsViewer.Typing) { return; }
            }
            else if (me.BlockInputs) { return; }

            CallBoat();
        }

        /// <summary>
        /// With allow-all the boat is brought directly; otherwise the link asks for it. The panel
        /// is told in both cases.
        /// </summary>
        internal static void CallBoat()
        {
            if (Session.AllFunctions)
            {
                BoatCaller.Bring(Session.Me);
            }
            else
            {
                Link.AskBoat();
            }
            OptionsViewer.BoatCalled();
        }
    }
}
