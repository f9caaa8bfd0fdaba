using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Marks a property whose value CacheUtil remembers between sessions. DefaultValue is used while
    /// nothing is remembered; a remembered value older than MaxAgeDays is forgotten.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CacheAttribute : Attribute
    {
        public CacheAttribute()
        {
        }

        public CacheAttribute(object defaultValue)
        {
            DefaultValue = defaultValue;
            HasDefaultValue = true;
        }

        public CacheAttribute(object defaultValue, int maxAgeDays) : this(defaultValue)
        {
            MaxAgeDays = maxAgeDays;
        }

        public object DefaultValue { get; }

        public bool HasDefaultValue { get; }

        public int MaxAgeDays { get; } = int.MaxValue;
    }
}
