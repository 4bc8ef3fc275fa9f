/*
 * Static wrappers around MemoryCache.Default that add, read, list and remove entries. Every
 * operation runs inside SafeExecute, so calls from different threads run one at a time, and
 * compound steps like listing keys then removing them are not interleaved. Failures are logged
 * with code 9010 or, for Get, turned into the default value instead of thrown.
 */
using System.Runtime.Caching;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;

namespace SessionLimit.Web.Common.Helpers {
    public class CacheHelper
    {
        private static readonly object _lockedObject = new object();

        /// <summary>
        /// Monitor locks are reentrant, so an action that calls another method here on the same
        /// thread does not deadlock.
        /// </summary>
        public static void SafeExecute(Action action)
        {
            lock (_lockedObject)
            {
                action();
            }
        }

        public static void Set<T>(CachedItem<T> ci)
        {
            try
            {
                SafeExecute(() =>
                {
                    if (ci != null && ci.Value != null)
                    {
                        // AddOrGetExisting does not overwrite. If the key is already cached, the
                        // old value and its expiry stay. Duration is seconds of absolute expiry,
                        // so 60 drops the entry one minute after insertion whether or not it is
                        // read.
                        MemoryCache.Default.AddOrGetExisting(
                            key: ci.Key,
                            value: ci.Value,
                            absoluteExpiration: System.DateTimeOffset.Now.AddSeconds(ci.Duration)
                        );
                    }
                });
            }
            catch (Exception err)
            {
                Singleton<LogHelper>.Instance.Write(err.ToString(), 9010, true);
            }
        }

        public static T? Get<T>(string key)
        {
            try
            {
                var result = default(T);
                SafeExecute(() =>
                {
                        // A missing key casts null to T. For a value type, or a stored value of
                        // another type, the cast throws and the catch returns default(T).
                        result = (T)MemoryCache.Default.Get(key);
   
                });
                return result;

            }
            catch (Exception) { }
            return default(T);
        }

        /// <summary>
        /// Returns keys sorted, with null meaning no filter. A filter is passed through ToLowerEng
        /// and tested as a substring of each key as stored. Null is returned only on failure.
        /// </summary>
        public static List<string> GetKeys(string? filter)
        {
            try
            {
                List<string> keys = null;
                SafeExecute(() =>
                {
                    keys = new List<string>();
                    foreach (var item in MemoryCache.Default)
                    {
                        if (filter.IsNullOrEmpty())
                        {
                            keys.Add(item.Key);
                        }
                        else if (item.Key.Contains(filter.ToLowerEng()))
                        {
                            keys.Add(item.Key);
                        }
                    }
                    keys.Sort();
                });
                return keys;
            }
            catch (Exception err)
            {
                Singleton<LogHelper>.Instance.Write(err.ToString(), 9010, true);
            }
            return null;
        }
        public static void Remove(string key)
        {
            try
            {
                SafeExecute(() =>
                {
                    if (key.IsNullOrEmpty())
                        return;

                    // Keys are copied into a list first, so removal does not run while the cache
                    // is being enumerated.
                    var keys = MemoryCache.Default.Select(x => x.Key).ToList();
                    if (keys == null)
                        return;

                    foreach (var k in keys)
                    {
                        // Both sides are trimmed and lowered, so every key differing from the
                        // argument only in case or outer spaces is removed, possibly more than
                        // one.
                        if (k.Trim().ToLowerEng().Equals(key.Trim().ToLowerEng()))
                        {
                            MemoryCache.Default.Remove(k);
                        }
                    }
                });
            }
            catch (Exception err)
            {
                Singleton<LogHelper>.Instance.Write(err.ToString(), 9010, true);
            }
        }
        public static void RemoveWith(string key)
        {
            try
            {
                SafeExecute(() =>
                {
                    if (key.IsNullOrEmpty())
                        return;

                    // Prefix match on lowered keys. RemoveWith("user_") clears every key starting
                    // with user_ in any case; an empty argument removes nothing.
                    var keys = MemoryCache.Default.Where(x => x.Key.ToLowerEng().StartsWith(key.Trim().ToLowerEng())).Select(x => x.Key).ToList();
                    if (keys == null)
                        return;

                    foreach (var k in keys)
                    {
                        MemoryCache.Default.Remove(k);

                    }
                });
            }
            catch (Exception err)
            {
                Singleton<LogHelper>.Instance.Write(err.ToString(), 9010, true);
            }
        }

        public static void ClearAll()
        {
            try
            {
                SafeExecute(() =>
                {
                    var keys = MemoryCache.Default.Select(x => x.Key).ToList();
                    if (keys == null)
                        return;

                    foreach (var key in keys)
                    {
                        MemoryCache.Default.Remove(key);
                    }
                });
                // Forces a full collection once the lock is released, so memory from the removed
                // entries can be reclaimed right away.
                GC.Collect();
            }
            catch (Exception err)
            {
                Singleton<LogHelper>.Instance.Write(err.ToString(), 9010, true);
            }
        }
    }
}
