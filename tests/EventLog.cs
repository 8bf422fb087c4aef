/*
 * Records, in order, every event a plug-in raises, and reads event properties from the event
 * namespace for assertions. Adding and filtering both lock the list, so events raised on a sync
 * thread don't interleave with a test's filtering.
 */
using System.Collections.Generic;
using System.Linq;
using NClientSync;
using Nokia.MPlatform.MItems;
using Nokia.MPlatform.MSynchronizationService;

namespace NClientSync.Tests
{
    /// <summary>
    /// Listens to a plug-in's OnEvent, as the platform does, and keeps the events it receives.
    /// </summary>
    class EventLog
    {
        public const string NS_EVENT = "http://www.nokia.com/Me2e/ns/clientsync#event";
        public const string NS_CONFIG = "http://www.nokia.com/Me2e/ns/clientsync#config";

        public readonly List<MItem> Events = new List<MItem>();

        public EventLog(NPIMClientSync sync)
        {
            sync.OnEvent += e => { lock (Events) Events.Add((MItem)e); };
        }

        public static object Get(MItem item, string name)
        {
            return item.Properties[name, NS_EVENT];
        }

        public List<MItem> OfType(EMSingleClickSyncEventType type)
        {
            // The cast to int unboxes the stored Type, which has to be a boxed int for this to
            // succeed.
            lock (Events) return Events.Where(e => (int)Get(e, "Type") == (int)type).ToList();
        }
    }
}
