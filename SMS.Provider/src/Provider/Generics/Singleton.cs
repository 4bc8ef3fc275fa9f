/*
 * Gives each type T one lazily created, shared instance through Instance.
 */
using System;

namespace SMS.Provider.Generics
{
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

        public static T Instance => _instance.Value;
    }
}
