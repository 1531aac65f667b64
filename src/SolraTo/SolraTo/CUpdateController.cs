/*
 * In-process publish/subscribe channel, where Subscribe appends handlers to a per-topic list and
 * SignalUpdate calls them synchronously in subscription order, passing on its parameter.
 */
using System;
using System.Collections.Generic;
using SELDAREX_Constants;
using SELDAREX_Interfaces;

namespace SolraTo
{
    public class CUpdateController : IUpdateController
    {
        private Dictionary<EUpdateWhat, List<Action<string>>> _handlers = new Dictionary<EUpdateWhat, List<Action<string>>>();

        public void Subscribe(EUpdateWhat what, Action<string> handler)
        {
            // The first subscription to a topic creates its list, and subscribing the same handler
            // twice makes it run twice.
            if (!_handlers.ContainsKey(what)) _handlers.Add(what, new List<Action<string>>());
            _handlers[what].Add(handler);
        }

        // This server is the only one: its handlers are always called, whatever signalLocally says
        public void SignalUpdate(EUpdateWhat what, string parameter = null, bool signalLocally = false)
        {
            if (_handlers.ContainsKey(what))
            {
                // Iterating a snapshot lets a handler subscribe during a signal without modifying
                // the list being enumerated; an exception thrown by a handler skips the remaining
                // handlers and propagates to the caller.
                foreach (Action<string> handler in _handlers[what].ToArray())
                {
                    handler(parameter);
                }
            }
        }
    }
}
