/*
 * Runs the plug-in's jobs end to end through the TaskAccess class, using a temporary phone folder
 * for each test. The constructor registers TaskAccess, writes 1234.xml, points PCSYNC_DEVICES at
 * the folder and subscribes an EventLog. Dispose clears the variable and deletes the folder, so
 * each test starts with a fresh phone and no sync log. The environment variable is process-wide,
 * so the class shares the "Process state" collection and doesn't run in parallel with the other
 * classes there.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NClientSync;
using Nokia.MPlatform.MItems;
using Nokia.MPlatform.MSynchronizationService;
using TaskAccessLib;
using Xunit;

namespace NClientSync.Tests
{
    /// <summary>
    /// The jobs that go through the PC sync tool, on its stand-in, with a phone folder of the
    /// test's own.
    /// </summary>
    [Collection("Process state")]
    public class SyncJobTests : IDisposable
    {
        const string Serial = "1234";
        /// <summary>
        /// Four categories give four progress stages. Tasks maps to no MIME type, so Init reports
        /// only three.
        /// </summary>
        const string Summary =
            "<task-summary>" +
            "<pim-app name=\"Outlook\"><category name=\"Contacts\"/><category name=\"Calendar\"/></pim-app>" +
            "<pim-app name=\"Notepad\"><category name=\"Notes\"/><category name=\"Tasks\"/></pim-app>" +
            "</task-summary>";

        readonly string devices = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly NPIMClientSync sync = new NPIMClientSync();
        readonly EventLog log;

        public SyncJobTests()
        {
            TaskAccess.Register();
            Directory.CreateDirectory(devices);
            File.WriteAllText(Path.Combine(devices, Serial + ".xml"), Summary);
            // TaskAccess reads this variable on every SelectDevice call, so setting it here,
            // before Init, is enough.
            Environment.SetEnvironmentVariable("PCSYNC_DEVICES", devices);
            log = new EventLog(sync);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PCSYNC_DEVICES", null);
            Directory.Delete(devices, true);
        }

        object Config(string name)
        {
            return sync.Configuration.Properties[name, EventLog.NS_CONFIG];
        }

        [Fact]
        public void InitOnAConnectedPhone()
        {
            Assert.True(sync.Init(Serial));
            // Support is 1 once Init has selected the phone and read its summary.
            Assert.Equal(1, Config("Support"));
            Assert.Equal(new[] { "text/x-vcard", "text/x-vcalendar", "text/plain" }, Config("MimeTypes"));
            Assert.False(string.IsNullOrEmpty((string)Config("Version")));
        }

        [Fact]
        public void InitRetriesWhileThePhoneIsPending()
        {
            // Moving the summary away makes SelectDevice answer E_PENDING. Init has to keep
            // retrying until the file comes back 1.5 seconds later.
            File.Move(Path.Combine(devices, Serial + ".xml"), Path.Combine(devices, "later"));
            new Thread(() => { Thread.Sleep(1500); File.Move(Path.Combine(devices, "later"), Path.Combine(devices, Serial + ".xml")); }).Start();

            Assert.True(sync.Init(Serial));
        }

        [Fact]
        public void InitWithoutAPhone()
        {
            // An empty serial makes SelectDevice return E_INVALIDARG. Init then returns false with
            // Support 6, or 7 when its second argument is true.
            Assert.False(sync.Init(""));
            Assert.Equal(6, Config("Support"));

            Assert.False(sync.Init("", true));
            Assert.Equal(7, Config("Support"));
        }

        [Fact]
        public void ShowConfigRecordsSyncOnOk()
        {
            TextReader stdin = Console.In;
            try
            {
                sync.Init(Serial);
                // The dialog reads its answer from standard input. An empty line leaves SyncOnOk
                // unset and "y" sets it to true. The real input is restored in the finally block.
                Console.SetIn(new StringReader("\n"));
                sync.ShowConfig();
                Assert.Null(Config("SyncOnOk"));

                sync.Clear();
                Console.SetIn(new StringReader("y\n"));
                sync.ShowConfig();
                Assert.Equal(true, Config("SyncOnOk"));
            }
            finally
            {
                Console.SetIn(stdin);
            }
        }

        [Fact]
        public void StartSyncTwiceThenShowLog()
        {
            sync.Init(Serial);
            for (int run = 0; run < 2; run++)
            {
                // Clearing the log before each run checks that a second StartSync on the same Init
                // gives exactly one logs event of its own, with status succeeded.
                log.Events.Clear();
                sync.StartSync();

                MItem last = log.Events.Last();
                Assert.Equal((int)EMSingleClickSyncEventType.ClientSyncEventType_logs, EventLog.Get(last, "Type"));
                Assert.Equal((int)EMClientSyncStatus.ClientSyncStatus_succeeded, EventLog.Get(last, "Status"));
                Assert.Single(log.OfType(EMSingleClickSyncEventType.ClientSyncEventType_logs));
                // Four stages of eight.
                Assert.Equal(500L, EventLog.Get(log.OfType(EMSingleClickSyncEventType.ClientSyncEventType_progress).Last(), "Done"));
            }

            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Console.SetOut(output);
                sync.ShowLog();
            }
            finally
            {
                Console.SetOut(stdout);
            }
            // Each run appends one line to 1234.log. The log shown therefore holds two lines
            // ending in the categories, in summary order.
            Assert.Equal(2, output.ToString().Split('\n').Count(l => l.EndsWith("synchronised Contacts, Calendar, Notes, Tasks")));
        }

        [Fact]
        public void AbortSyncDuringStartSync()
        {
            sync.Init(Serial);
            ManualResetEventSlim progressing = new ManualResetEventSlim();
            // Any event sets this flag, so the abort can come as soon as StartSync raises its
            // first event.
            sync.OnEvent += e => progressing.Set();

            Thread syncThread = new Thread(sync.StartSync);
            syncThread.Start();
            // The 10-second bound ends the test if the sync never raises an event.
            Assert.True(progressing.Wait(10000));
            sync.AbortSync();
            syncThread.Join();

            // The abort yields one aborted event and a final logs event with status none and error
            // XML instead of success.
            Assert.Single(log.OfType(EMSingleClickSyncEventType.ClientSyncEventType_aborted));
            MItem end = Assert.Single(log.OfType(EMSingleClickSyncEventType.ClientSyncEventType_logs));
            Assert.Equal((int)EMClientSyncStatus.ClientSyncStatus_none, EventLog.Get(end, "Status"));
            Assert.NotNull(EventLog.Get(end, "ErrorXML"));

            // With no sync running there is nothing to wait for.
            Assert.True(Task.Run(() => sync.AbortSync()).Wait(5000));
            // An AbortSync with no sync running returns at once, yet still raises an aborted
            // event, which makes two in total.
            Assert.Equal(2, log.OfType(EMSingleClickSyncEventType.ClientSyncEventType_aborted).Count);
        }
    }
}
