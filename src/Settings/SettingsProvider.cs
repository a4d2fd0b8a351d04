/*
 * Keeps one shared settings object per type T, read lazily from an XML file named after T in
 * PathUtils.AppDataDirectory. Static Save writes that object back to the same file, and Reset
 * drops it so the next Default reads the file again.
 */
namespace Telrovik.Utils.Settings
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Xml.Serialization;

    public abstract class SettingsProvider<T> where T : SettingsProvider<T>, new()
    {
        private static readonly string path = Path.Combine(PathUtils.AppDataDirectory, $"{typeof(T).Name}.xml");

        /// <summary>
        /// Thread-safe Lazy, so concurrent first reads of Default load the file once.
        /// </summary>
        private static Lazy<T> lazy = new Lazy<T>(() => Load(path), true);

        public static T Default
        {
            get { return lazy.Value; }
        }

        public static T Load(string path)
        {
            if (typeof(T).GetCustomAttribute<SerializableAttribute>() == null)
            {
                throw new NotSupportedException($"Der Typ {typeof(T).Name} ist nicht serialisierbar und kann daher nicht für Einstellungen verwendet werden.");
            }

            T settings;

            if (File.Exists(path))
            {
                var serializer = new XmlSerializer(typeof(T));

                using (var reader = new StreamReader(path))
                {
                    settings = (T)serializer.Deserialize(reader);
                }
            }
            else
            {
                // A missing file yields a fresh T with its defaults; nothing is written until
                // Save.
                return new T();
            }

            return settings;
        }

        public static void Save()
        {
            Default.Save(path);
        }

        public void Save(string path)
        {
            var serializer = new XmlSerializer(typeof(T));

            using (var writer = new StreamWriter(path))
            {
                serializer.Serialize(writer, this);
            }
        }

        public static void Reset()
        {
            // Objects handed out earlier are kept by their holders; only later reads of Default
            // see the reloaded one.
            lazy = new Lazy<T>(() => Load(path), true);
        }
    }
}
