/*
 * Keeps one multicast delegate per event type. AddListener combines each new listener onto that
 * type's delegate, and DispatchEvent invokes it synchronously on the caller's thread.
 */
using System;
using System.Collections.Generic;
using DALRALIA.Tools.IMSender.Models;

namespace DALRALIA.Tools.IMSender.Core.Events
{
    public interface IEventDispatcher
    {
        void DispatchEvent<T>(T dispatchedEvent);

        void AddListener<T>(Action<T> listener);
    }

    /// <summary>
    /// Hands each dispatched event to the listeners added for its type, in the order they were added.
    /// </summary>
    [AutoLoad]
    public class EventDispatcher : IEventDispatcher
    {
        private Dictionary<Type, Delegate> listeners = new Dictionary<Type, Delegate>();

        public void DispatchEvent<T>(T dispatchedEvent)
        {
            Delegate listener;
            // The key is the generic argument T, not the event's runtime type. A type with no
            // listener is ignored, and a listener that throws stops the ones after it.
            if (listeners.TryGetValue(typeof(T), out listener))
            {
                ((Action<T>)listener)(dispatchedEvent);
            }
        }

        public void AddListener<T>(Action<T> listener)
        {
            Delegate existing;
            // When the type is absent, existing stays null, and Delegate.Combine(null, listener)
            // returns the listener itself.
            listeners.TryGetValue(typeof(T), out existing);
            listeners[typeof(T)] = Delegate.Combine(existing, listener);
        }
    }
}
