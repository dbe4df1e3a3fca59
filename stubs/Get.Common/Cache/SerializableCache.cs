/*
 * Replacement of the maker's Get.Common.Cache.SerializableCache: a thread-safe dictionary that is
 * also kept in a JSON file. The file is read when the cache is constructed and rewritten after
 * every change with the serializer settings given to the constructor. Memory is what counts: a
 * file that cannot be read back leaves the cache empty, and a failed write leaves the entries in
 * memory as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Get.Common.Cache
{
    public class SerializableCache<TKey, TValue>
    {
        private readonly object _locker = new object();
        private readonly string _filePath;
        private readonly Formatting _formatting;
        private readonly JsonSerializerSettings _settings;
        private readonly Dictionary<TKey, TValue> _items;

        public SerializableCache(string filePath, Formatting formatting)
            : this(filePath, formatting, null)
        {
        }

        /// <param name="settings">Used for reading and writing the file; null means Newtonsoft's defaults.</param>
        public SerializableCache(string filePath, Formatting formatting, JsonSerializerSettings settings)
        {
            _filePath = filePath;
            _formatting = formatting;
            _settings = settings;
            _items = Load() ?? new Dictionary<TKey, TValue>();
        }

        /// <summary>
        /// A copy of the values, taken under the lock.
        /// </summary>
        public IEnumerable<TValue> Items
        {
            get
            {
                lock (_locker)
                {
                    return _items.Values.ToList();
                }
            }
        }

        /// <summary>
        /// A copy of the entries, taken under the lock.
        /// </summary>
        public IEnumerable<KeyValuePair<TKey, TValue>> KeyValuePair
        {
            get
            {
                lock (_locker)
                {
                    return _items.ToList();
                }
            }
        }

        public bool Contains(TKey key)
        {
            lock (_locker)
            {
                return _items.ContainsKey(key);
            }
        }

        public bool TryGetById(TKey key, out TValue value)
        {
            lock (_locker)
            {
                return _items.TryGetValue(key, out value);
            }
        }

        public void AddOrUpdate(TKey key, TValue value)
        {
            lock (_locker)
            {
                _items[key] = value;
                Save();
            }
        }

        public void Delete(TKey key)
        {
            lock (_locker)
            {
                if (_items.Remove(key))
                {
                    Save();
                }
            }
        }

        public void Clear()
        {
            lock (_locker)
            {
                _items.Clear();
                Save();
            }
        }

        private Dictionary<TKey, TValue> Load()
        {
            try
            {
                return File.Exists(_filePath)
                    ? JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(File.ReadAllText(_filePath), _settings)
                    : null;
            }
            catch (Exception)
            {
                // Unreadable content (or a value type that cannot be created, such as an
                // interface) starts the cache empty; the next change overwrites the file.
                return null;
            }
        }

        private void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_items, _formatting, _settings);
                var directory = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(_filePath, json);
            }
            catch (Exception)
            {
                // The file is a best-effort copy: a value that cannot be serialized or a file that
                // cannot be written leaves the previous file, and the change stays in memory.
            }
        }
    }
}
