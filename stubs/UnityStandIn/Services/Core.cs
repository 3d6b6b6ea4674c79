// Stand-in for Unity Gaming Services Core (not the real service): initialisation with a profile,
// the initialisation state and the common request exception. Also resets all service stand-ins
// when the engine stand-in resets.
using System;
using System.Threading.Tasks;
using Unity.Services.StandIn;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initialized,
    }

    public class InitializationOptions
    {
        // Set by the Authentication extension SetProfile.
        internal string Profile;
    }

    public class RequestFailedException : Exception
    {
        public RequestFailedException(string message) : base(message)
        {
        }
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        // The profile chosen at initialisation; session tokens are stored per profile.
        internal static string Profile { get; private set; } = "default";

        public static Task InitializeAsync(InitializationOptions options = null)
        {
            Profile = string.IsNullOrEmpty(options?.Profile) ? "default" : options.Profile;
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }

        internal static void ResetState()
        {
            State = ServicesInitializationState.Uninitialized;
            Profile = "default";
        }
    }
}

namespace Unity.Services.StandIn
{
    internal static class ServicesReset
    {
#pragma warning disable CA2255 // the stand-in's parts register with the engine hooks this way
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            UnityEngine.EngineHooks.Reset += Reset;
            UnityEngine.EngineHooks.FrameStart += Unity.Services.Friends.FriendsService.Poll;
            UnityEngine.EngineHooks.FrameStart += Unity.Services.Multiplayer.MultiplayerService.Poll;
        }
#pragma warning restore CA2255

        // Drops what lives only in memory; the files stay, as after a restart of the program.
        static void Reset()
        {
            Unity.Services.Core.UnityServices.ResetState();
            Unity.Services.Authentication.AuthenticationService.ResetState();
            Unity.Services.Friends.FriendsService.ResetState();
            Unity.Services.Multiplayer.MultiplayerService.ResetState();
            Unity.Services.Matchmaker.MatchmakerService.ResetState();
        }
    }
}
