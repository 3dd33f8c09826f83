// Stand-in for World Edit Commands' UndoHelper: groups what one edit removed and spawned into an undo step.
using System.Collections.Generic;
using BepInEx.Logging;

namespace WorldEditCommands
{
    /// <summary>
    /// Other mods bracket an edit with BeginAction/EndAction and report removals as they go; objects whose
    /// ZDOs were created in between count as spawned. Nested brackets join the outer step.
    /// </summary>
    public static class UndoHelper
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("World Edit Commands");
        private static readonly List<UndoStep> s_steps = new List<UndoStep>();
        private static UndoStep s_open;
        private static int s_depth;

        /// <summary>
        /// Removed ZDOs keep their prefab and pose, which is what restoring needs.
        /// </summary>
        private sealed class UndoStep
        {
            public readonly uint FirstUid = ZDOMan.instance != null ? ZDOMan.instance.m_nextUid : 0U;
            public readonly List<ZDO> Removed = new List<ZDO>();
            public readonly List<ZDOID> Spawned = new List<ZDOID>();
        }

        internal static void Reset()
        {
            s_steps.Clear();
            s_open = null;
            s_depth = 0;
        }

        public static void BeginAction()
        {
            if (s_depth++ == 0)
            {
                s_open = new UndoStep();
            }
        }

        /// <summary>
        /// Outside a bracket the removal is a step of its own.
        /// </summary>
        public static void AddRemoveAction(ZDO zdo)
        {
            if (zdo == null)
            {
                return;
            }

            bool single = s_depth == 0;
            if (single)
            {
                BeginAction();
            }
            s_open.Removed.Add(zdo);
            if (single)
            {
                EndAction();
            }
        }

        public static void EndAction()
        {
            if (s_depth == 0 || --s_depth > 0)
            {
                return;
            }

            UndoStep step = s_open;
            s_open = null;
            ZDOMan zdos = ZDOMan.instance;
            for (uint id = step.FirstUid; zdos != null && id < zdos.m_nextUid; id++)
            {
                var uid = new ZDOID(ZDOMan.GetSessionID(), id);
                if (zdos.GetZDO(uid) != null)
                {
                    step.Spawned.Add(uid);
                }
            }

            if (step.Removed.Count == 0 && step.Spawned.Count == 0)
            {
                s_log.LogInfo("Nothing changed; no undo step recorded.");
                return;
            }

            s_steps.Add(step);
            s_log.LogInfo("Undo step " + s_steps.Count + ": removed " + step.Removed.Count + ", spawned " + step.Spawned.Count);
        }
    }
}
