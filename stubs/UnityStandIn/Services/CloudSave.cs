// Stand-in for Unity Gaming Services Cloud Save (not the real service): player data of the
// signed-in player, kept per player id in a file on this machine, in the default and the protected
// access class (the protected class is written only by a server, so clients only read it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Unity.Services.CloudSave.Internal.Http;
using Unity.Services.CloudSave.Models;
using Unity.Services.CloudSave.Models.Data.Player;
using Unity.Services.Core;
using Unity.Services.StandIn;

namespace Unity.Services.CloudSave.Internal.Http
{
    public interface IDeserializable
    {
        T GetAs<T>();
        string GetAsString();
    }
}

namespace Unity.Services.CloudSave.Models
{
    public class Item
    {
        public string Key { get; }
        public IDeserializable Value { get; }

        /// <summary>
        /// This Item carries only the key and the raw JSON value, while the real Cloud Save Item
        /// also carries the write lock and the created and modified times.
        /// </summary>
        internal Item(string key, string json)
        {
            Key = key;
            Value = new JsonValue(json);
        }

        // The stored value as raw JSON text.
        sealed class JsonValue : IDeserializable
        {
            readonly string _json;

            public JsonValue(string json) => _json = json;

            public T GetAs<T>() => JsonSerializer.Deserialize<T>(_json, ServiceStore.Json);

            public string GetAsString() => _json;
        }
    }
}

namespace Unity.Services.CloudSave.Models.Data.Player
{
    public abstract class ReadAccessClassOptions
    {
        internal abstract bool Protected { get; }
    }

    public class DefaultReadAccessClassOptions : ReadAccessClassOptions
    {
        internal override bool Protected => false;
    }

    public class ProtectedReadAccessClassOptions : ReadAccessClassOptions
    {
        internal override bool Protected => true;
    }

    public class LoadOptions
    {
        internal readonly ReadAccessClassOptions AccessClass;

        public LoadOptions() : this(new DefaultReadAccessClassOptions()) { }

        public LoadOptions(ReadAccessClassOptions accessClassOptions) => AccessClass = accessClassOptions;
    }

    public class LoadAllOptions
    {
        internal readonly ReadAccessClassOptions AccessClass;

        public LoadAllOptions() : this(new DefaultReadAccessClassOptions()) { }

        public LoadAllOptions(ReadAccessClassOptions accessClassOptions) => AccessClass = accessClassOptions;
    }

    public class DeleteAllOptions
    {
    }
}

namespace Unity.Services.CloudSave
{
    public interface IPlayerDataService
    {
        Task<Dictionary<string, Item>> LoadAsync(ISet<string> keys, LoadOptions options = null);
        Task<Dictionary<string, Item>> LoadAllAsync(LoadAllOptions options = null);
        Task<Dictionary<string, string>> SaveAsync(IDictionary<string, object> data);
        Task DeleteAllAsync(DeleteAllOptions options = null);
    }

    public interface IDataService
    {
        IPlayerDataService Player { get; }
    }

    public interface ICloudSaveService
    {
        IDataService Data { get; }
    }

    public static class CloudSaveService
    {
        public static ICloudSaveService Instance { get; } = new CloudSaveServiceInstance();
    }

    internal sealed class CloudSaveServiceInstance : ICloudSaveService, IDataService, IPlayerDataService
    {
        public IDataService Data => this;

        public IPlayerDataService Player => this;

        // Each call reads the player id at once, so a sign-out right after the call does not
        // change whose data it touches.
        static string SignedInPlayer() => Unity.Services.Authentication.AuthenticationService.CurrentPlayerId
            ?? throw new RequestFailedException("Cloud Save: the player is not signed in.");

        static Dictionary<string, string> Items(string playerId, ReadAccessClassOptions access)
        {
            var record = ServiceStore.ReadPlayerData(playerId);
            return access != null && access.Protected ? record.protectedData : record.data;
        }

        public Task<Dictionary<string, Item>> LoadAsync(ISet<string> keys, LoadOptions options = null) =>
            ServiceStore.Done(() => Items(SignedInPlayer(), options?.AccessClass)
                .Where(kv => keys.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => new Item(kv.Key, kv.Value)));

        public Task<Dictionary<string, Item>> LoadAllAsync(LoadAllOptions options = null) =>
            ServiceStore.Done(() => Items(SignedInPlayer(), options?.AccessClass)
                .ToDictionary(kv => kv.Key, kv => new Item(kv.Key, kv.Value)));

        // Values are stored as the JSON of what the game passes; the result maps each key to its
        // new write lock.
        public Task<Dictionary<string, string>> SaveAsync(IDictionary<string, object> data) =>
            ServiceStore.Done(() =>
            {
                var id = SignedInPlayer();
                var locks = new Dictionary<string, string>();
                ServiceStore.UpdatePlayerData(id, record =>
                {
                    // Every key and every serializable value is stored without checks. The real
                    // service rejects keys and values outside its limits. Each returned lock is a
                    // fresh random id that is not stored, so a later save is never refused for a
                    // stale lock.
                    foreach (var kv in data)
                    {
                        record.data[kv.Key] = JsonSerializer.Serialize(kv.Value, ServiceStore.Json);
                        locks[kv.Key] = Guid.NewGuid().ToString("N");
                    }
                });
                return locks;
            });

        public Task DeleteAllAsync(DeleteAllOptions options = null) =>
            ServiceStore.Done(() =>
            {
                var id = SignedInPlayer();
                ServiceStore.UpdatePlayerData(id, record => record.data.Clear());
            });
    }
}
