using Microsoft.Maui.Storage;
using System;
using System.Security.Cryptography;
using System.Threading;

namespace PelriVan;

/// <summary>
/// Holds one 64-character hex key per install; every caller in the process gets the same string
/// once it has been resolved.
/// </summary>
static class LocalDbKey
{
    const string KeyName = "tc_local_db_key";
    static string _cached;
    static readonly Lock _lock = new();

    //True when the stored key could not be read, was discarded and a fresh one was generated.
    public static bool KeyWasReset { get; private set; }

    //Retrieves the local DB encryption key from MAUI's SecureStorage, generating a fresh
    //random key when none is stored. The result is cached for the life of the process.
    public static string GetOrCreate()
    {
        if (_cached is not null)
            return _cached;

        // Double-checked: the unlocked read above skips the lock once cached, and ??= stops two
        // racing callers from each generating and storing a different key.
        lock (_lock)
        {
            // Task.Run moves the async storage calls off the caller's context, so blocking on the
            // result cannot deadlock against a captured UI thread.
            _cached ??= System.Threading.Tasks.Task.Run(ResolveAsync).GetAwaiter().GetResult();
            return _cached;
        }
    }

    static async System.Threading.Tasks.Task<string> ResolveAsync()
    {
        try
        {
            var stored = await SecureStorage.Default.GetAsync(KeyName).ConfigureAwait(false);
            // An empty stored value is treated like a missing one and replaced by a new key.
            if (!string.IsNullOrEmpty(stored))
                return stored;
        }
        catch (Exception e)
        {
            //Stored key can't be decrypted - generate a fresh key and continue.
            DBHelper.ErrorSink?.Invoke($"LocalDbKey - stored key could not be decrypted; resetting it. The existing local database is unreadable and will be quarantined and re-synced. {e}");
            KeyWasReset = true;
            DBHelper.KeyWasReset = true;
            try { SecureStorage.Default.Remove(KeyName); }
            catch { /* best effort - if we can't even remove it, just set will overwrite */ }
        }

        // 32 random bytes become 64 uppercase hex characters.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // If this write throws, nothing is cached and the next call tries again, possibly with a
        // different key.
        await SecureStorage.Default.SetAsync(KeyName, key).ConfigureAwait(false);
        return key;
    }
}
