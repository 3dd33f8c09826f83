// Stand-in for BepInEx 5's KeyboardShortcut: a main key plus modifier keys, saved as "Main + Mod".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Compared by keys, not by array identity, so writing an equal shortcut raises no change.
    /// </summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return _modifiers ?? new KeyCode[0]; }
        }

        /// <summary>
        /// Text that does not name keys gives Empty, as BepInEx ignores a bad shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true))
                    .ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException)
            {
                return Empty;
            }
        }

        public string Serialize()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash * 31 + (int)key);

        public override string ToString() => Serialize();
    }
}
