/*
 * Checks how SelectionState layers refinements on a base selection built from box corners and
 * candidates: added ids join the base, excluded ids leave it, and only real changes are stored.
 * With the given values In1 and In2 fall in the base and Out does not, as the reset test confirms.
 * The tests also check that a resize drops refinements for ids that are no longer candidates.
 */
using System.Collections.Generic;
using CyriVex.Core;
using Xunit;

namespace CyriVex.Tests
{
    public class SelectionRefinementTests
    {
        private static readonly SelectionObjectId In1 = new SelectionObjectId("1:1");
        private static readonly SelectionObjectId In2 = new SelectionObjectId("1:2");
        private static readonly SelectionObjectId Out = new SelectionObjectId("1:3");

        /// <summary>
        /// Looks up fixed candidates by id; an id missing from the dictionary throws.
        /// </summary>
        private static List<SelectionCandidate> Candidates(params SelectionObjectId[] ids)
        {
            var all = new Dictionary<SelectionObjectId, SelectionCandidate>
            {
                [In1] = new SelectionCandidate(In1, 1f, 1f, 1f),
                [In2] = new SelectionCandidate(In2, 2f, 1f, 2f),
                [Out] = new SelectionCandidate(Out, 10f, 1f, 10f)
            };
            var list = new List<SelectionCandidate>();
            foreach (SelectionObjectId id in ids)
            {
                list.Add(all[id]);
            }

            return list;
        }

        private static SelectionState Locked()
        {
            var state = new SelectionState();
            state.SetCorners(0f, 0f, 0f, 5f, 5f, 5f, Candidates(In1, In2, Out));
            return state;
        }

        /// <summary>
        /// Adding In1, which is already in the base, records nothing.
        /// </summary>
        [Fact]
        public void EffectiveIsBasePlusAddedMinusExcluded_AndOnlyChangesAreRecorded()
        {
            SelectionState state = Locked();
            state.Add(In1);
            state.Add(Out);
            state.Exclude(In2);

            Assert.Equal(new HashSet<string> { "1:1", "1:3" }, state.GetEffectiveSelection());
            Assert.Single(state.AddedSelection);
            Assert.Single(state.ExcludedSelection);

            // Excluding Out cancels its earlier add instead of storing an exclusion, so the added
            // set empties and only In2 stays excluded.
            state.Exclude(Out);
            Assert.False(state.ContainsEffective(Out));
            Assert.Empty(state.AddedSelection);
            Assert.Single(state.ExcludedSelection);
        }

        [Fact]
        public void ResizePrunesRefinementsWhoseObjectIsNoLongerACandidate()
        {
            SelectionState state = Locked();
            state.Add(Out);
            state.Exclude(In2);

            // Out is not a candidate after the resize, so its add is pruned, while In2's exclusion
            // survives and keeps it out.
            state.SetCorners(0f, 0f, 0f, 6f, 6f, 6f, Candidates(In1, In2));

            Assert.Empty(state.AddedSelection);
            Assert.Equal(new HashSet<string> { "1:1" }, state.GetEffectiveSelection());
        }

        [Fact]
        public void ResetKeepsTheBase_DropForgetsKeysEverywhere()
        {
            SelectionState state = Locked();
            state.Add(Out);
            state.Exclude(In2);

            // Reset clears both refinement sets but keeps the base selection.
            state.ResetRefinement();
            Assert.Equal(new HashSet<string> { "1:1", "1:2" }, state.GetEffectiveSelection());

            state.Exclude(In2);
            // Dropped keys leave the base and the refinements alike.
            state.DropKeys(new[] { "1:1", "1:2" });
            Assert.Empty(state.BaseSelection);
            Assert.Empty(state.ExcludedSelection);
        }
    }
}
