// Stand-in for Unity Gaming Services Remote Config (not the real service): there are no remote
// values on this machine, so a fetch succeeds with an empty configuration and every Get returns
// the default the game passes.
using System.Threading.Tasks;

namespace Unity.Services.RemoteConfig
{
    public class RuntimeConfig
    {
        internal RuntimeConfig()
        {
        }

        public string GetJson(string key, string defaultValue = "{}") => defaultValue;
    }

    public class RemoteConfigService
    {
        public static RemoteConfigService Instance { get; } = new RemoteConfigService();

        public RuntimeConfig appConfig { get; } = new RuntimeConfig();

        RemoteConfigService()
        {
        }

        public Task<RuntimeConfig> FetchConfigsAsync<TUser, TApp>(TUser userAttributes, TApp appAttributes)
            where TUser : struct
            where TApp : struct
        {
            return Task.FromResult(appConfig);
        }
    }
}
