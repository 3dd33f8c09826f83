/*
 * Calls the static BeginAction, AddRemoveAction and EndAction of an UndoHelper type found by
 * reflection in any loaded assembly, so removals can be recorded as undoable actions without a
 * compile-time reference. The methods are looked up once on first use. A missing method makes its
 * call a no-op, and exceptions from the invoked code are logged instead of thrown. Any pairing of
 * BeginAction and EndAction is left to callers.
 */
using System;
using System.Reflection;

namespace CyriVex.Integration
{
    internal static class WorldEditUndoBridge
    {
        /// <summary>
        /// Set before the search starts, so the lookup runs once even if it finds nothing or
        /// throws; an assembly loaded later is not seen.
        /// </summary>
        private static bool _resolved;
        private static MethodInfo? _beginAction;
        private static MethodInfo? _endAction;
        private static MethodInfo? _addRemoveAction;

        internal static bool IsAvailable
        {
            get
            {
                EnsureResolved();
                // True only when all three methods resolved, so callers can check this before
                // starting an action.
                return _beginAction != null && _endAction != null && _addRemoveAction != null;
            }
        }

        internal static void BeginAction()
        {
            EnsureResolved();
            try
            {
                _beginAction?.Invoke(null, null);
            }
            catch (Exception e)
            {
                CyriVexPlugin.ModLogger?.LogWarning("[CyriVex] UndoHelper.BeginAction failed: " + e.Message);
            }
        }

        internal static void AddRemoveAction(ZDO zdo)
        {
            // Casting to object makes this a plain reference check that bypasses any equality
            // operator on ZDO; a null ZDO returns before resolving.
            if ((object)zdo is null)
                return;
            EnsureResolved();
            try
            {
                // Invoke gets a null target because the methods are static. An exception thrown
                // inside them arrives wrapped by reflection, and only the wrapper's message is
                // logged.
                _addRemoveAction?.Invoke(null, new object[] { zdo });
            }
            catch (Exception e)
            {
                CyriVexPlugin.ModLogger?.LogWarning("[CyriVex] UndoHelper.AddRemoveAction failed: " + e.Message);
            }
        }

        internal static void EndAction()
        {
            EnsureResolved();
            try
            {
                _endAction?.Invoke(null, null);
            }
            catch (Exception e)
            {
                CyriVexPlugin.ModLogger?.LogWarning("[CyriVex] UndoHelper.EndAction failed: " + e.Message);
            }
        }

        private static void EnsureResolved()
        {
            if (_resolved)
                return;
            _resolved = true;

            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Either of two full type names is accepted.
                    Type? type = asm.GetType("WorldEditCommands.UndoHelper", false)
                        ?? asm.GetType("Service.UndoHelper", false);
                    if (type == null)
                        continue;

                    // Only parameterless public static overloads are taken for Begin and End, and
                    // only AddRemoveAction(ZDO) for the third.
                    _beginAction = type.GetMethod("BeginAction", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    _endAction = type.GetMethod("EndAction", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    _addRemoveAction = type.GetMethod("AddRemoveAction", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ZDO) }, null);

                    // If a type lacks any of the three methods, scanning continues, and the fields
                    // keep what the last matching type provided.
                    if (_beginAction != null && _endAction != null && _addRemoveAction != null)
                    {
                        CyriVexPlugin.ModLogger?.LogInfo("[CyriVex] World Edit undo bridge ready (Precision Select removals, Line Tool and Scatter Props placements are undoable).");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                CyriVexPlugin.ModLogger?.LogWarning("[CyriVex] UndoHelper resolve failed: " + e.Message);
            }
        }
    }
}
