/*
 * Exposes the application's appSettings through one read-only wrapper that is created together
 * with the class. The indexer returns null for a key that is not present, and ContainsKey checks
 * the key list directly.
 */
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;

namespace Telrovik.Utils
{
    public static class GlobalConfiguration
    {
        public static Configuration AppSettings { get; } = new Configuration(ConfigurationManager.AppSettings);

        public class Configuration
        {
            private readonly NameValueCollection collection;

            internal Configuration(NameValueCollection collection)
            {
                this.collection = collection;
            }

            public object this[string key] => collection[key];

            public bool ContainsKey(string key)
            {
                return collection.AllKeys.Contains(key);
            }
        }
    }
}
