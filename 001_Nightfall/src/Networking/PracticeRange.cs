using Nightfall.Game;
using Unity.Netcode;

namespace Nightfall.Networking
{
    /// <summary>
    /// Spools up the local-only Training Range on a single machine.
    /// </summary>
    public static class PracticeRange
    {
        /// <summary>True when offline and the NetworkManager is startable.</summary>
        public static bool Available =>
            NetworkManager.Singleton != null && !NetworkManager.Singleton.IsListening;

        /// <summary>Starts the Training Range. Returns false if the session can't be hosted or the
        /// range can't be loaded.</summary>
        public static bool Start()
        {
            // Starting needs a NetworkManager that is not already listening.
            if (!Available)
                return false;

            // The practice rules are set before hosting so they are in place when the session
            // starts.
            MatchRules.Practice = true;
            MatchRules.SelectedMode = GameMode.TeamDeathmatch;

            if (!SessionManager.HostLocal())
            {
                // If hosting fails, the practice flag is reset so later matches don't inherit it.
                MatchRules.Practice = false;
                return false;
            }

            if (!MatchLoader.Load(SceneNames.TestRange))
            {
                MatchRules.Practice = false;
                // The host started above is shut down so the manager stops listening and a later
                // start can run again.
                NetworkManager.Singleton.Shutdown();
                return false;
            }

            return true;
        }

        /// <summary>Leaves the Training Range session and returns to the main menu.</summary>
        public static async void Leave()
        {
            MatchRules.Practice = false;
            await SessionManager.LeaveAsync();
            NetworkBootstrap.ReturnToMenu(null);
        }
    }
}
