/*
 * Storage and token contracts, with one implementation. AuthTokenProvider reads the access token
 * from IStorageService under the key "access_token", so whatever stores the token must use that
 * same key.
 */
namespace ObroZa.Shared.Services.Contracts
{
    public interface IStorageService
    {
        ValueTask<string> GetItem(string key);
        ValueTask<bool> IsPersistent(string key);
        ValueTask RemoveItem(string key);
        ValueTask SetItem(string key, string value, bool persistent = true);
    }

    public interface IAuthTokenProvider
    {
        Task<string> GetAccessTokenAsync();
    }
}

namespace ObroZa.Shared.Services.Implementations
{
    using ObroZa.Shared.Services.Contracts;

    /// <summary>
    /// The access token that sign-in left in storage.
    /// </summary>
    public class AuthTokenProvider(IStorageService storageService) : IAuthTokenProvider
    {
        public const string AccessTokenKey = "access_token";

        /// <summary>
        /// Whatever GetItem returns for a missing key is passed through unchanged.
        /// </summary>
        public async Task<string> GetAccessTokenAsync() => await storageService.GetItem(AccessTokenKey);
    }
}
