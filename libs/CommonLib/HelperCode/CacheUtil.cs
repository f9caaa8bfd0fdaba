using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Linq.Expressions;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Remembers the values of an object's [Cache] properties between sessions, in a JSON file in the
    /// user's local application data folder. Values are filed under the object's type and an optional
    /// key, so the key given to PopulateFromCache must match the one given to SaveCachableValues.
    /// </summary>
    public static class CacheUtil
    {
        private static readonly object _fileLock = new object();
        private static readonly string _cacheFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvoRix", "Cache.json");

        private class StoredValue
        {
            public DateTime SavedUtc { get; set; }

            public JsonElement Value { get; set; }
        }

        /// <summary>
        /// Sets each [Cache] property to its remembered value, or to the attribute's default when none
        /// is remembered (or it is too old). A value that no longer fits its property is skipped.
        /// </summary>
        public static void PopulateFromCache(object target, string key = null)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            Dictionary<string, StoredValue> stored;
            lock (_fileLock)
            {
                readAll().TryGetValue(entryName(target, key), out stored);
            }

            foreach (var (property, attribute) in cachedProperties(target))
            {
                try
                {
                    if (stored != null && stored.TryGetValue(property.Name, out var value)
                        && (DateTime.UtcNow - value.SavedUtc).TotalDays <= attribute.MaxAgeDays)
                    {
                        property.SetValue(target, value.Value.Deserialize(property.PropertyType));
                    }
                    else if (attribute.HasDefaultValue)
                    {
                        property.SetValue(target, convert(attribute.DefaultValue, property.PropertyType));
                    }
                }
                catch (Exception ex) when (ex is JsonException || ex is InvalidCastException || ex is FormatException
                                           || ex is OverflowException || ex is TargetInvocationException || ex is ArgumentException)
                {
                    Telemetry.TrackException(ex, true, ("Property", target.GetType().Name + "." + property.Name));
                }
            }
        }

        /// <summary>
        /// PopulateFromCache for a target of a known type.
        /// </summary>
        public static void PopulateFromCache<T>(T target, string key = null) where T : class
        {
            PopulateFromCache((object)target, key);
        }

        /// <summary>
        /// Remembers the current value of each [Cache] property of the object (SaveCachableValues
        /// under the object's own entry).
        /// </summary>
        public static void CacheValues(object target)
        {
            SaveCachableValues(target);
        }

        /// <summary>
        /// SaveCachableValues for a target of a known type.
        /// </summary>
        public static void SaveCachableValues<T>(T target, string key = null) where T : class
        {
            SaveCachableValues((object)target, key);
        }

        /// <summary>
        /// Remembers the current value of each [Cache] property.
        /// </summary>
        public static void SaveCachableValues(object target, string key = null)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            var values = new Dictionary<string, StoredValue>();
            foreach (var (property, _) in cachedProperties(target))
            {
                values[property.Name] = new StoredValue
                {
                    SavedUtc = DateTime.UtcNow,
                    Value = JsonSerializer.SerializeToElement(property.GetValue(target), property.PropertyType)
                };
            }

            lock (_fileLock)
            {
                var all = readAll();
                all[entryName(target, key)] = values;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_cacheFile));
                    File.WriteAllText(_cacheFile, JsonSerializer.Serialize(all));
                }
                catch (IOException ex)
                {
                    Telemetry.TrackException(ex, true);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Telemetry.TrackException(ex, true);
                }
            }
        }

        private static string entryName(object target, string key)
        {
            return string.IsNullOrEmpty(key) ? target.GetType().FullName : target.GetType().FullName + "|" + key;
        }

        private static IEnumerable<(PropertyInfo, CacheAttribute)> cachedProperties(object target)
        {
            return target.GetType()
                         .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                         .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                         .Select(p => (p, p.GetCustomAttribute<CacheAttribute>(true)))
                         .Where(pa => pa.Item2 != null);
        }

        private static object convert(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || target.IsInstanceOfType(value))
                return value;
            if (target.IsEnum)
                return Enum.ToObject(target, value);
            return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An unreadable file counts as empty, so it is replaced by the next save.
        /// </summary>
        private static Dictionary<string, Dictionary<string, StoredValue>> readAll()
        {
            try
            {
                if (File.Exists(_cacheFile))
                {
                    return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, StoredValue>>>(File.ReadAllText(_cacheFile))
                           ?? new Dictionary<string, Dictionary<string, StoredValue>>();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                Telemetry.TrackException(ex, true);
            }

            return new Dictionary<string, Dictionary<string, StoredValue>>();
        }

        /// <summary>
        /// Sets the [Cache] properties from what is remembered for the object's type (no key),
        /// the attribute defaults where nothing is.
        /// </summary>
        public static void RestoreFromCache(object target)
        {
            PopulateFromCache(target);
        }

        /// <summary>
        /// True when the [Cache] property named by the expression (e.g. () => MinDrainArea) holds
        /// its attribute's default value.
        /// </summary>
        public static bool IsDefault<T>(object target, Expression<Func<T>> property)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));
            if (!(property?.Body is MemberExpression member) || !(member.Member is PropertyInfo info))
                throw new ArgumentException("The expression must name a property.", nameof(property));

            var attribute = target.GetType().GetProperty(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                                  .GetCustomAttribute<CacheAttribute>(true);
            if (attribute == null || !attribute.HasDefaultValue)
                return false;
            var value = property.Compile()();
            return Equals(value, convert(attribute.DefaultValue, typeof(T)));
        }
    }
}
