/*
 * Holds registered tool sessions keyed by their ordinal SessionId and tracks one Owner. A session
 * must Register before Acquire succeeds, and Acquire stops the previous owner. ShouldSuppress lets
 * only an active owner suppress actions of the local player. Owner is cleared before StopSession
 * is called, so code running inside StopSession sees no owner.
 */
using System;
using System.Collections.Generic;

namespace CyriVex.Core
{
    /// Keeps exactly one generic tool session authoritative while retaining every registered
    /// session for replacement and reset, so switching never loses the previous tool's controls.
    internal static class ToolSessionCoordinator
    {
        private static readonly Dictionary<string, IToolSession> Sessions = new Dictionary<string, IToolSession>(StringComparer.Ordinal);
        internal static IToolSession Owner { get; private set; }

        internal static void Register(IToolSession session)
        {
            if (session == null) throw new ArgumentNullException("session");
            if (string.IsNullOrWhiteSpace(session.SessionId))
                throw new ArgumentException("Tool session requires a stable id.", "session");
            IToolSession previous;
            // Registering a new instance under an existing id stops the old one only if it owns; a
            // non-owning old instance is simply overwritten.
            if (Sessions.TryGetValue(session.SessionId, out previous) && !ReferenceEquals(previous, session)
                && ReferenceEquals(Owner, previous)) {
                Owner = null;
                previous.StopSession("session-replaced");
            }
            Sessions[session.SessionId] = session;
        }

        internal static void Unregister(IToolSession session)
        {
            if (session == null) return;
            if (ReferenceEquals(Owner, session)) {
                Owner = null;
                session.StopSession("session-unregistered");
            }
            IToolSession current;
            // Removal happens only if the map still holds this instance, so unregistering a
            // replaced session leaves its successor registered.
            if (Sessions.TryGetValue(session.SessionId, out current) && ReferenceEquals(current, session))
                Sessions.Remove(session.SessionId);
        }

        internal static bool IsOwner(IToolSession session)
        {
            return ReferenceEquals(Owner, session);
        }

        internal static bool Acquire(IToolSession session)
        {
            IToolSession current;
            // Fails for null, for an unregistered session, or for a different instance sharing the
            // id; reacquiring by the current owner returns true without stopping it.
            if (session == null || !Sessions.TryGetValue(session.SessionId, out current)
                || !ReferenceEquals(current, session)) return false;
            if (ReferenceEquals(Owner, session)) return true;
            var previous = Owner;
            Owner = null;
            if (previous != null) previous.StopSession("replaced-by-" + session.SessionId);
            Owner = session;
            return true;
        }

        internal static void Release(IToolSession session)
        {
            if (ReferenceEquals(Owner, session)) Owner = null;
        }

        internal static bool ShouldSuppress(ToolPlayerAction action, Player player)
        {
            return Owner != null && Owner.IsSessionActive && ToolRuntime.IsCurrentPlayer(player)
                && Owner.ShouldSuppressPlayerAction(action, player);
        }

        internal static void Reset()
        {
            var owner = Owner;
            Owner = null;
            if (owner != null) owner.StopSession("runtime-reset");
            // Only the owner is stopped; the other sessions are dropped without StopSession.
            Sessions.Clear();
        }
    }
}
