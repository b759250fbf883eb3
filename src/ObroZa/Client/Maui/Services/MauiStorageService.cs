/*
 * Keeps string values either persistently in MAUI Preferences or in a per-instance dictionary that
 * lasts only as long as this object.
 */
namespace ObroZa.Client.Maui.Services;

using Microsoft.Maui.Storage;
using ObroZa.Shared.Services.Contracts;

public class MauiStorageService : IStorageService
{
	private readonly Dictionary<string, string> _inMemoryStorage = new Dictionary<string, string>();

	public async ValueTask<string> GetItem(string key)
	{
		this._inMemoryStorage.TryGetValue(key, out var storedValue);
		// The in-memory value, or null if there is none, is the Preferences default, so a
		// persisted value under the same key wins.
		return Preferences.Get(key, storedValue);
	}

	public async ValueTask<bool> IsPersistent(string key)
	{
		// Keys held only in memory report false.
		return Preferences.ContainsKey(key);
	}

	public async ValueTask RemoveItem(string key)
	{
		Preferences.Remove(key);
		this._inMemoryStorage.Remove(key);
	}

	public async ValueTask SetItem(string key, string value, bool persistent = true)
	{
		if (persistent)
		{
			Preferences.Set(key, value);
		}
		else if (!this._inMemoryStorage.TryAdd(key, value))
		{
			this._inMemoryStorage[key] = value;
		}
	}
}
