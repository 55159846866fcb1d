using System;
using System.Collections.Generic;
using TAInstaller.Interfaces;

namespace TAInstaller.Helpers
{
    /// <summary>
    /// Process-wide dispatcher of property updates: a trigger for a sender runs the handlers
    /// registered for that sender, and does nothing for a sender without any. Senders are matched
    /// by reference, because ApplicationInstallResult compares by value.
    /// </summary>
    public sealed class EventTriggerManager
    {
        private static readonly Lazy<EventTriggerManager> _instance = new Lazy<EventTriggerManager>(() => new EventTriggerManager());

        private readonly List<KeyValuePair<IAppEventManager, UpdatePropertyEventHandler>> _handlers = new List<KeyValuePair<IAppEventManager, UpdatePropertyEventHandler>>();

        public static EventTriggerManager Instance => _instance.Value;

        private EventTriggerManager() { }

        /// <summary>
        /// Registering the same handler again for the same sender has no effect.
        /// </summary>
        public void RegisterUpdatePropertyEventHandler(IAppEventManager sender, UpdatePropertyEventHandler handler)
        {
            if (!_handlers.Exists(pair => ReferenceEquals(pair.Key, sender) && pair.Value == handler))
            {
                _handlers.Add(new KeyValuePair<IAppEventManager, UpdatePropertyEventHandler>(sender, handler));
            }
        }

        public void TriggerUpdatePropertyEventHandler(IAppEventManager sender, params EventArgs[] values)
        {
            foreach (var pair in _handlers.FindAll(pair => ReferenceEquals(pair.Key, sender)))
            {
                pair.Value(sender, values);
            }
        }
    }
}
