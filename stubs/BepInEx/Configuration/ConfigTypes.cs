// Stand-in for BepInEx 5's small config types: ConfigDefinition, ConfigDescription.
using System;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Section plus key; compared by value because it keys the file's entries.
    /// </summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section, Key).GetHashCode();

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// Text written above the setting and the optional range that clamps it.
    /// </summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }
}
