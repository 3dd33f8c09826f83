/*
 * Holds a selection as string keys instead of scene objects. A volume is tested against candidate
 * world positions to build a base set, and a SelectionRefinement also keeps added and excluded
 * keys. SelectionObjectId wraps a key with ordinal equality, SelectionCandidate pairs it with a
 * position, and SelectionQuery runs the containment pass. SelectionState owns the refinement and
 * the current volume. Each corner setter replaces the volume, sets HasCorners and rebuilds the
 * base from the candidates passed in that call.
 */
using System;
using System.Collections.Generic;
using CyriVex.Refinement;

namespace CyriVex.Core
{
    /// <summary>Stable reference for one selectable object (world instance or synthetic volume key).</summary>
    public readonly struct SelectionObjectId : IEquatable<SelectionObjectId>
    {
        public readonly string Key;

        /// <summary>
        /// A null key is stored as the empty string, but default(SelectionObjectId) still has a
        /// null Key, and the two do not compare equal under ordinal comparison.
        /// </summary>
        public SelectionObjectId(string key) => Key = key ?? string.Empty;

        public bool Equals(SelectionObjectId other) => string.Equals(Key, other.Key, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is SelectionObjectId o && Equals(o);
        /// <summary>
        /// The hash uses the same ordinal comparer as Equals, so equal ids always hash alike; a
        /// null key hashes to 0.
        /// </summary>
        public override int GetHashCode() => Key == null ? 0 : StringComparer.Ordinal.GetHashCode(Key);
        public override string ToString() => Key;

        public static bool operator ==(SelectionObjectId left, SelectionObjectId right) => left.Equals(right);
        public static bool operator !=(SelectionObjectId left, SelectionObjectId right) => !left.Equals(right);
    }

    /// <summary>World position used for volume containment (not a scene reference).</summary>
    public readonly struct SelectionCandidate
    {
        public readonly SelectionObjectId Id;
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public SelectionCandidate(SelectionObjectId id, float x, float y, float z)
        {
            Id = id;
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>Pure volume query over candidate positions.</summary>
    public static class SelectionQuery
    {
        /// <summary>
        /// Returns the ids of contained candidates in enumeration order. A duplicate id is kept
        /// once for each time it appears, and null candidates give an empty list.
        /// </summary>
        public static IReadOnlyCollection<SelectionObjectId> Query(
            SelectionVolume volume,
            IEnumerable<SelectionCandidate> candidates)
        {
            var results = new List<SelectionObjectId>();
            if (candidates == null)
                return results;

            foreach (SelectionCandidate c in candidates)
            {
                // Containment is inclusive on every face and uses the oriented or axis-aligned
                // test chosen by the volume itself.
                if (volume.Contains(c.X, c.Y, c.Z))
                    results.Add(c.Id);
            }

            return results;
        }
    }

    /// <summary>
    /// IDs-only selection state: world corners, live base query, and add/exclude refinements.
    /// No Unity GameObject references. Effective = base ∪ added − excluded.
    /// </summary>
    public sealed class SelectionState
    {
        /// <summary>
        /// The refinement is created once and lives as long as this state; Refinement exposes the
        /// same instance, so changes made through it also change this selection.
        /// </summary>
        private readonly SelectionRefinement _refinement = new SelectionRefinement();

        public SelectionVolume Volume { get; private set; }
        public bool HasCorners { get; private set; }

        public IReadOnlyCollection<string> BaseSelection => _refinement.BaseSelection;
        public IReadOnlyCollection<string> AddedSelection => _refinement.AddedSelection;
        public IReadOnlyCollection<string> ExcludedSelection => _refinement.ExcludedSelection;

        public SelectionRefinement Refinement => _refinement;

        public void Clear()
        {
            _refinement.ClearAll();
            // A default volume is a zero-size axis-aligned box at the origin, so HasCorners is the
            // only way to tell that no corners are set.
            Volume = default;
            HasCorners = false;
        }

        /// <summary>Clear bounds/base only; preserve added/excluded tweaks.</summary>
        public void ClearVolumeKeepRefinements()
        {
            _refinement.ReplaceBase(null);
            Volume = default;
            HasCorners = false;
        }

        public void SetCorners(
            float ax, float ay, float az,
            float bx, float by, float bz,
            IEnumerable<SelectionCandidate> candidates,
            bool persistRefinements = true)
        {
            Volume = SelectionVolume.FromCorners(ax, ay, az, bx, by, bz);
            HasCorners = true;
            RecomputeBase(candidates, persistRefinements);
        }

        public void SetThreeCorners(
            float ax, float ay, float az,
            float bx, float by, float bz,
            float cx, float cy, float cz,
            IEnumerable<SelectionCandidate> candidates,
            bool persistRefinements = true)
        {
            Volume = SelectionVolume.FromThreePoints(ax, ay, az, bx, by, bz, cx, cy, cz);
            HasCorners = true;
            RecomputeBase(candidates, persistRefinements);
        }

        public void SetCorners(SelectionVolume volume, IEnumerable<SelectionCandidate> candidates, bool persistRefinements = true)
        {
            Volume = volume;
            HasCorners = true;
            RecomputeBase(candidates, persistRefinements);
        }

        /// <summary>
        /// Replaces only the base keys, in the order enumerated. Volume and HasCorners are left
        /// unchanged, so the base can disagree with the stored volume afterwards.
        /// </summary>
        public void SetBase(IEnumerable<SelectionObjectId> ids)
        {
            if (ids == null)
            {
                _refinement.SetBase(null);
                return;
            }

            var keys = new List<string>();
            foreach (SelectionObjectId id in ids)
                keys.Add(id.Key);

            _refinement.SetBase(keys);
        }

        public void Add(SelectionObjectId id) => _refinement.Add(id.Key);

        public void Exclude(SelectionObjectId id) => _refinement.Exclude(id.Key);

        public void ResetRefinement() => _refinement.ResetRefinement();

        public void DropKeys(IEnumerable<string> keys) => _refinement.DropKeys(keys);

        public bool ContainsEffective(SelectionObjectId id) => _refinement.ContainsEffective(id.Key);

        public HashSet<string> GetEffectiveSelection() => _refinement.GetEffectiveSelection();

        /// <summary>
        /// With persistRefinements false the base goes through SetBase. With true it goes through
        /// ReplaceBase and then a prune call. The prune gets the keys of every candidate, including
        /// those outside the volume, as its valid set.
        /// </summary>
        private void RecomputeBase(IEnumerable<SelectionCandidate> candidates, bool persistRefinements)
        {
            IReadOnlyCollection<SelectionObjectId> baseIds = SelectionQuery.Query(Volume, candidates);
            var baseKeys = new List<string>(baseIds.Count);
            foreach (SelectionObjectId id in baseIds)
                baseKeys.Add(id.Key);

            if (!persistRefinements)
            {
                _refinement.SetBase(baseKeys);
                return;
            }

            _refinement.ReplaceBase(baseKeys);
            // The candidates sequence is enumerated twice, once by Query and again lazily when the
            // prune reads these keys. It must therefore give the same items each time it is
            // enumerated.
            _refinement.PruneRefinementsToValid(CollectCandidateKeys(candidates));
        }

        /// <summary>
        /// This is a lazy iterator, so no work happens until it is enumerated; null candidates
        /// yield an empty sequence.
        /// </summary>
        private static IEnumerable<string> CollectCandidateKeys(IEnumerable<SelectionCandidate> candidates)
        {
            if (candidates == null)
                yield break;

            foreach (SelectionCandidate c in candidates)
                yield return c.Id.Key;
        }
    }
}
