/*
 * Runs the client sync plug-in from the command line in the platform's place. With register or
 * unregister it writes or removes the plug-in's registration, then lists the plug-ins found under
 * the registry key. With a serial number, Run first makes the TaskAccess class findable and then
 * creates the plug-in. It subscribes a listener that prints every event, calls Init, and prints
 * the configuration and capabilities. It can then run one job, and always calls Clear at the end.
 * The listener and the abort job share one signal, which is set on the first progress event.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using NClientSync;
using Nokia.MPlatform.MItems;
using Nokia.MPlatform.MSynchronizationService;
using TaskAccessLib;

namespace SyncHost
{
    /// <summary>
    /// Does the sync platform's part for the plug-in, so that each of its jobs can be run by hand.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Configuration properties are read under this namespace and event properties under the
        /// next one. A name looked up under the wrong namespace reads null.
        /// </summary>
        const string NS_CONFIG = "http://www.nokia.com/Me2e/ns/clientsync#config";
        const string NS_EVENT = "http://www.nokia.com/Me2e/ns/clientsync#event";
        /// <summary>
        /// Each subkey under this key is a plug-in's CLSID and carries a Name value, which is what
        /// ListPlugins prints.
        /// </summary>
        const string PLUGINS_KEY = @"Software\Nokia\MPlatform\ClientSync";

        static int Main(string[] args)
        {
            if (args.Length == 1 && (args[0] == "register" || args[0] == "unregister"))
            {
                if (args[0] == "register")
                {
                    NPIMClientSync.RegisterCOM(typeof(NPIMClientSync));
                }
                else
                {
                    NPIMClientSync.UnregisterCOM(typeof(NPIMClientSync));
                }
                // Listing right after the change shows whether the key was written or removed.
                ListPlugins();
                return 0;
            }
            // A single argument, other than register or unregister, is a serial with no job. Two
            // arguments need a known job as the second. For example, "1234 sync" calls Run("1234",
            // "sync"), while "1234 foo" falls through to the usage line and exit code 1.
            if (args.Length == 1 || (args.Length == 2 && Array.IndexOf(new[] { "config", "log", "sync", "abort" }, args[1]) >= 0))
            {
                Run(args[0], args.Length == 2 ? args[1] : null);
                return 0;
            }
            Console.WriteLine("usage: SyncHost register | unregister | SERIAL [config|log|sync|abort]");
            return 1;
        }

        static void ListPlugins()
        {
            Console.WriteLine("Registered client sync plug-ins:");
            RegistryKey plugins = Registry.LocalMachine.OpenSubKey(PLUGINS_KEY);
            // When the key is absent, the loop runs over an empty array and prints only the
            // heading.
            foreach (string clsid in null == plugins ? new string[0] : plugins.GetSubKeyNames())
            {
                Console.WriteLine("  " + clsid + " " + plugins.OpenSubKey(clsid).GetValue("Name"));
            }
        }

        static void Run(string serial, string verb)
        {
            // This must come before the plug-in needs TaskAccess, so that a lookup of its CLSID
            // resolves to that class.
            TaskAccess.Register();
            NPIMClientSync plugin = new NPIMClientSync();
            // Jobs are called through the platform's interface, while OnEvent is subscribed on the
            // class itself.
            IMClientSync sync = plugin;
            // Only the abort job waits on this signal.
            ManualResetEventSlim progressing = new ManualResetEventSlim();
            plugin.OnEvent += objEvent =>
            {
                MItem item = (MItem)objEvent;
                // The type is stored as a boxed int, so it is unboxed to int before the cast to
                // the enum.
                EMSingleClickSyncEventType type = (EMSingleClickSyncEventType)(int)item.Properties["Type", NS_EVENT];
                string line = "event " + type;
                // Properties the event does not carry read null and are skipped. A progress event,
                // for example, prints as "event ClientSyncEventType_progress Done=375 Total=1000".
                foreach (string name in new[] { "Done", "Total", "Status", "ErrorXML" })
                {
                    object value = item.Properties[name, NS_EVENT];
                    if (null != value)
                    {
                        line += " " + name + "=" + value;
                    }
                }
                Console.WriteLine(line);
                if (type == EMSingleClickSyncEventType.ClientSyncEventType_progress)
                {
                    progressing.Set();
                }
            };

            // Init must come first. Before it, StartSync reports an error event and ShowConfig and
            // ShowLog throw, and Init also fills in the configuration read below.
            Console.WriteLine("Init(" + serial + "): " + sync.Init(serial));
            Console.WriteLine("Support: " + sync.Configuration.Properties["Support", NS_CONFIG]);
            Console.WriteLine("Version: " + sync.Configuration.Properties["Version", NS_CONFIG]);
            string[] mimeTypes = (string[])sync.Configuration.Properties["MimeTypes", NS_CONFIG];
            // A null MimeTypes value prints as an empty list.
            Console.WriteLine("MimeTypes: " + (null == mimeTypes ? "" : String.Join(", ", mimeTypes)));
            Console.WriteLine("Abort supported: " + sync.QueryCapability((int)EMClientSyncCapability.ClientSyncCapability_abortsynchronization));
            Console.WriteLine("Multi-synchronisation supported: " + sync.QueryCapability((int)EMClientSyncCapability.ClientSyncCapability_multisynchronization));

            // A null verb matches no case, so only Init, the report and Clear run.
            switch (verb)
            {
                case "config":
                    sync.ShowConfig();
                    // SyncOnOk is true only when the user accepted syncing in the dialog.
                    // Otherwise it reads null, and true.Equals(null) is false.
                    if (true.Equals(sync.Configuration.Properties["SyncOnOk", NS_CONFIG]))
                    {
                        sync.StartSync();
                    }
                    break;
                case "log":
                    sync.ShowLog();
                    break;
                case "sync":
                    sync.StartSync();
                    break;
                case "abort":
                    // StartSync blocks until the sync ends, so it runs on its own thread while
                    // this thread waits to abort it.
                    Thread syncThread = new Thread(sync.StartSync);
                    syncThread.Start();
                    // Waits for the first progress event, unless the sync ends without one.
                    while (!progressing.Wait(100) && syncThread.IsAlive)
                    {
                    }
                    // An abort is sent only once a progress event shows a sync running. If the
                    // thread ended first, there was nothing to abort.
                    if (progressing.IsSet)
                    {
                        sync.AbortSync();
                    }
                    // Joining lets the aborted sync raise its final events before Clear.
                    syncThread.Join();
                    break;
            }

            sync.Clear();
        }
    }
}
