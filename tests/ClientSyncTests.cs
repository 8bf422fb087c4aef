/*
 * Checks the plug-in's behaviour that needs no phone: registration writes and deletes its registry
 * key, and the configuration and capabilities it reports before Init. It also checks the error it
 * gives when used before Init, and that dispatched events reach a subscribed listener. The class
 * shares the "Process state" collection, so xUnit doesn't run it in parallel with other classes
 * there that change the registry, the process list or the environment.
 */
using System;
using Microsoft.Win32;
using NClientSync;
using Nokia.MPlatform.MSynchronizationService;
using Xunit;

namespace NClientSync.Tests
{
    [Collection("Process state")]
    public class ClientSyncTests
    {
        /// <summary>
        /// This is the CLSID exactly as the registry subkey and the CLSID property spell it, braces
        /// and letter case included, because the comparisons are exact string matches.
        /// </summary>
        const string CLSID = "{7458CAB7-6222-4c10-8B3E-CC2153F5EF66}";

        [Fact]
        public void RegisterWritesTheNameAndUnregisterDeletesTheKey()
        {
            NPIMClientSync.RegisterCOM(typeof(NPIMClientSync));
            Assert.Equal("Nokia PIM Sync", Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Nokia\MPlatform\ClientSync\" + CLSID, "Name", null));

            NPIMClientSync.UnregisterCOM(typeof(NPIMClientSync));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Nokia\MPlatform\ClientSync\" + CLSID));
        }

        [Fact]
        public void ConfigurationBeforeInitAndCapabilities()
        {
            IMClientSync sync = new NPIMClientSync();
            Assert.Equal(CLSID, sync.Configuration.Properties["CLSID", EventLog.NS_CONFIG]);
            Assert.Equal("Nokia PIM Sync", sync.Configuration.Properties["Name", EventLog.NS_CONFIG]);
            // Support is 8 before Init. SyncJobTests shows Init changing it to 1 with a phone, and
            // to 6 or 7 without one.
            Assert.Equal(8, sync.Configuration.Properties["Support", EventLog.NS_CONFIG]);

            Assert.True(sync.QueryCapability((int)EMClientSyncCapability.ClientSyncCapability_abortsynchronization));
            Assert.True(sync.QueryCapability((int)EMClientSyncCapability.ClientSyncCapability_multisynchronization));
            // Only the two defined capability values answer true; 0 and 3 are outside the enum.
            Assert.False(sync.QueryCapability(0));
            Assert.False(sync.QueryCapability(3));
        }

        [Fact]
        public void CallsBeforeInitFail()
        {
            NPIMClientSync sync = new NPIMClientSync();
            EventLog log = new EventLog(sync);

            // Before Init, StartSync does not throw: it reports one logs event with status none
            // and the message in ErrorXML.
            sync.StartSync();

            var logEvent = Assert.Single(log.Events);
            Assert.Equal((int)EMSingleClickSyncEventType.ClientSyncEventType_logs, EventLog.Get(logEvent, "Type"));
            Assert.Equal((int)EMClientSyncStatus.ClientSyncStatus_none, EventLog.Get(logEvent, "Status"));
            Assert.Equal("Object not initialized, please call Init method first!", EventLog.Get(logEvent, "ErrorXML"));

            // Assert.Throws matches the exact type, so the dialogs must throw Exception itself,
            // not a subclass.
            Assert.Throws<Exception>(() => sync.ShowConfig());
            Assert.Throws<Exception>(() => sync.ShowLog());
        }

        [Fact]
        public void DispatchedEventsReachTheListener()
        {
            NPIMClientSync sync = new NPIMClientSync();
            EventLog log = new EventLog(sync);

            // Each dispatch reaches the listener before returning, which is why both events are
            // logged, in order, straight after the calls.
            sync.DispatchEventType(EMSingleClickSyncEventType.ClientSyncEventType_aborted);
            sync.DispatchEventProgress(3, 10);

            Assert.Equal(2, log.Events.Count);
            Assert.Equal((int)EMSingleClickSyncEventType.ClientSyncEventType_aborted, EventLog.Get(log.Events[0], "Type"));
            Assert.Equal((int)EMSingleClickSyncEventType.ClientSyncEventType_progress, EventLog.Get(log.Events[1], "Type"));
            // Done and Total are stored as long. A boxed int 3 would not equal 3L, so the expected
            // values carry the L suffix.
            Assert.Equal(3L, EventLog.Get(log.Events[1], "Done"));
            Assert.Equal(10L, EventLog.Get(log.Events[1], "Total"));
        }
    }
}
