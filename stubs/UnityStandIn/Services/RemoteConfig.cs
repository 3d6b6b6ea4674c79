// Stand-in for Unity Gaming Services Remote Config (not the real service): the values set for the
// game on the server are those of UnityServices/remote-config.json under persistentDataPath, one
// JSON object of key -> value, read at each fetch. Without the file or the key a Get returns the
// default the game passes.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Services.StandIn;

namespace Unity.Services.RemoteConfig
{
    public class RuntimeConfig
    {
        // The values of the last fetch.
        Dictionary<string, JsonElement> _values = new Dictionary<string, JsonElement>();

        internal RuntimeConfig()
        {
        }

        internal void Fetch()
        {
            _values = ServiceStore.Read<Dictionary<string, JsonElement>>(Path.Combine(ServiceStore.Root, "remote-config.json"));
        }

        public string GetJson(string key, string defaultValue = "{}") =>
            _values.TryGetValue(key, out JsonElement value) ? value.GetRawText() : defaultValue;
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
            return ServiceStore.Done(() =>
            {
                appConfig.Fetch();
                return appConfig;
            });
        }
    }
}
