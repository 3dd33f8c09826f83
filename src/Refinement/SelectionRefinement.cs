using System;
using System.Collections.Generic;

namespace CyriVex.Refinement
{
    /// <summary>
    /// The three key sets behind a selection: the base found by the volume plus manual adds and
    /// excludes. Effective = base ∪ added − excluded. Keys are ZDOID strings compared ordinally;
    /// no Unity types, so it is usable and testable outside the game.
    /// </summary>
    public sealed class SelectionRefinement
    {
        private readonly HashSet<string> _base = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _added = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _excluded = new HashSet<string>(StringComparer.Ordinal);

        public IReadOnlyCollection<string> BaseSelection => _base;
        public IReadOnlyCollection<string> AddedSelection => _added;
        public IReadOnlyCollection<string> ExcludedSelection => _excluded;

        public void ClearAll()
        {
            _base.Clear();
            ResetRefinement();
        }

        /// <summary>New base (null means empty); manual adds and excludes are kept.</summary>
        public void ReplaceBase(IEnumerable<string> keys)
        {
            _base.Clear();
            if (keys != null)
            {
                _base.UnionWith(keys);
            }
        }

        /// <summary>New base (null means empty) with the refinements dropped, for a fresh start.</summary>
        public void SetBase(IEnumerable<string> keys)
        {
            ReplaceBase(keys);
            ResetRefinement();
        }

        /// <summary>
        /// Only a key outside the base is recorded as added, so the add/exclude counts shown on
        /// the HUD hold just the pieces that change the result.
        /// </summary>
        public void Add(string key)
        {
            if (key == null)
            {
                return;
            }

            _excluded.Remove(key);
            if (!_base.Contains(key))
            {
                _added.Add(key);
            }
        }

        /// <summary>Mirror of Add: only a base key is recorded as excluded.</summary>
        public void Exclude(string key)
        {
            if (key == null)
            {
                return;
            }

            _added.Remove(key);
            if (_base.Contains(key))
            {
                _excluded.Add(key);
            }
        }

        /// <summary>Clears the manual adds and excludes only; the base volume stays.</summary>
        public void ResetRefinement()
        {
            _added.Clear();
            _excluded.Clear();
        }

        /// <summary>Forgets keys everywhere, e.g. objects that unloaded, so counts shrink to match.</summary>
        public void DropKeys(IEnumerable<string> keys)
        {
            if (keys == null)
            {
                return;
            }

            foreach (string key in keys)
            {
                if (key == null)
                {
                    continue;
                }

                _base.Remove(key);
                _added.Remove(key);
                _excluded.Remove(key);
            }
        }

        public bool ContainsEffective(string key)
        {
            return key != null && !_excluded.Contains(key) && (_base.Contains(key) || _added.Contains(key));
        }

        /// <summary>A new set each call, so callers may keep it while the refinement changes.</summary>
        public HashSet<string> GetEffectiveSelection()
        {
            var effective = new HashSet<string>(_base, StringComparer.Ordinal);
            effective.UnionWith(_added);
            effective.ExceptWith(_excluded);
            return effective;
        }

        /// <summary>
        /// Drops adds and excludes whose key is not among validKeys. The sequence may be lazy, so
        /// it is read into a set once.
        /// </summary>
        public void PruneRefinementsToValid(IEnumerable<string> validKeys)
        {
            var valid = validKeys == null
                ? new HashSet<string>(StringComparer.Ordinal)
                : new HashSet<string>(validKeys, StringComparer.Ordinal);
            _added.RemoveWhere(key => !valid.Contains(key));
            _excluded.RemoveWhere(key => !valid.Contains(key));
        }
    }
}
