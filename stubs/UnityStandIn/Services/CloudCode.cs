// Stand-in for Unity Gaming Services Cloud Code (not the real service): no server scripts are
// deployed on this machine, so every endpoint call fails with a CloudCodeException and the game's
// own fallbacks run.
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Core;

namespace Unity.Services.CloudCode
{
    public class CloudCodeException : RequestFailedException
    {
        public CloudCodeException(string message) : base(message)
        {
        }
    }

    public interface ICloudCodeService
    {
        Task<TResult> CallEndpointAsync<TResult>(string function, Dictionary<string, object> args = null);
        Task<string> CallEndpointAsync(string function, Dictionary<string, object> args = null);
    }

    public static class CloudCodeService
    {
        public static ICloudCodeService Instance { get; } = new CloudCodeServiceInstance();
    }

    internal sealed class CloudCodeServiceInstance : ICloudCodeService
    {
        static CloudCodeException NotDeployed(string function) => new CloudCodeException(
            $"Cloud Code script '{function}' is not available: no Cloud Code scripts are deployed on this machine.");

        public Task<TResult> CallEndpointAsync<TResult>(string function, Dictionary<string, object> args = null) =>
            Task.FromException<TResult>(NotDeployed(function));

        public Task<string> CallEndpointAsync(string function, Dictionary<string, object> args = null) =>
            Task.FromException<string>(NotDeployed(function));
    }
}
