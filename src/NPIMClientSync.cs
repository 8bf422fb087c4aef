/*
 * A COM client-sync component that a host drives through Init, ShowConfig, ShowLog, StartSync and
 * AbortSync, and that answers through OnEvent with property items. Init wipes all state, stores
 * the serial number and the host's main window handle, and opens a task-access session. It then
 * asks that session for a task summary and writes a Support value and MIME types into
 * Configuration. Every later entry point calls CheckConfig first, so Init must come first. They
 * reuse the cached task-access and progress objects until ClearImpl disposes or drops them.
 * StartSync hands an NPIMProgress to the task; that object turns stage values into progress events
 * and lets AbortSync wait for the task to finish.
 */
using System;
using System.Runtime.InteropServices;
using Nokia.MPlatform.MSynchronizationService;
using Nokia.MPlatform.MEvent;
using Nokia.MPlatform.MItems;
using System.Diagnostics;
using Microsoft.Win32;
using Nokia.NLib;
using NClientSync;

namespace NClientSync
{
    /// <summary>
    /// ComSourceInterfaces exposes OnEvent to COM clients as an IMEventListener event source. The
    /// Guid is the same value as NPIMCLIENTSYNC_CLSID, which keys the registry entry.
    /// </summary>
    [
        ComVisible(true),
        ClassInterface(ClassInterfaceType.None),
        Guid("7458CAB7-6222-4c10-8B3E-CC2153F5EF66"),
        ComSourceInterfaces(typeof(IMEventListener))
    ]
    public class NPIMClientSync : IMClientSync
    {
        /// <summary>
        /// The same GUID as the class attribute, in braces. It names the registry subkey and is
        /// sent as Title in log and abort events.
        /// </summary>
        private const string NPIMCLIENTSYNC_CLSID = "{7458CAB7-6222-4c10-8B3E-CC2153F5EF66}";
        private const string NS_NPIMCLIENTSYNC_CONFIG = "http://www.nokia.com/Me2e/ns/clientsync#config";
        private const string NS_NPIMCLIENTSYNC_EVENT = "http://www.nokia.com/Me2e/ns/clientsync#event";

        /// <summary>
        /// Set by InitConfig and cleared only by ClearImpl(true). While it is false, CheckConfig
        /// makes every public operation except Init and Clear throw.
        /// </summary>
        private bool configInitialized = false;
        private string serialNumber = string.Empty;
        private MItem config = null;
        /// <summary>
        /// The host's main window handle from GetWindowHandle, or 0 when the host has none. It is
        /// passed to both the task-access Init and the progress object.
        /// </summary>
        private long hwndParent = 0;
        /// <summary>
        /// Created lazily by GetTaskAccess and shared by ShowConfig, ShowLog and StartSync.
        /// ClearImpl disposes it, so the next use opens a new session.
        /// </summary>
        private NPIMTaskAccess taskAccess = null;
        /// <summary>
        /// Created lazily by GetProgress. ClearImpl drops it without any cleanup, so the next sync
        /// gets a fresh instance.
        /// </summary>
        private NPIMProgress progress = null;
        // True from the start of StartSync until its progress object is released.
        private bool syncRunning = false;

        public event OnEventDelegate OnEvent;

        //
        // Properties
        //
        public MItem Configuration
        {
            get
            {
                // After ClearImpl(true) nulls config, the next read rebuilds it with Support 8.
                // Init then overwrites Support with 1, 7 or 6.
                if (null == config)
                {
                    config = new MItemClass();

                    config.Properties["CLSID", NS_NPIMCLIENTSYNC_CONFIG] = NPIMCLIENTSYNC_CLSID;
                    config.Properties["Name", NS_NPIMCLIENTSYNC_CONFIG] = "Nokia PIM Sync";
                    config.Properties["Support", NS_NPIMCLIENTSYNC_CONFIG] = 8;
                }

                return config;
            }
        }

        //
        // COM registration
        //
        [ComRegisterFunction()]
        public static void RegisterCOM(Type t)
        {
            // Registry.SetValue creates the key if it is missing. Only the Name value is written
            // here.
            string iclientPath = @"HKEY_LOCAL_MACHINE\Software\Nokia\MPlatform\ClientSync\" + NPIMCLIENTSYNC_CLSID;

            Registry.SetValue(iclientPath, "Name", "Nokia PIM Sync");
        }

        // Unregister the COM Class
        [ComUnregisterFunction()]
        public static void UnregisterCOM(Type t)
        {
            // The parent key is opened writable. If it is missing, nothing is deleted. If the
            // CLSID subkey is absent, DeleteSubKeyTree throws ArgumentException.
            using (RegistryKey iclientKey = Registry.LocalMachine.OpenSubKey(@"Software\Nokia\MPlatform\ClientSync", true))
            {
                if (!object.ReferenceEquals(iclientKey, null))
                {
                    iclientKey.DeleteSubKeyTree(NPIMCLIENTSYNC_CLSID);
                }
            }
        }

        //
        // Interface implementation
        //
        public void DispatchEventType(
            EMSingleClickSyncEventType type)
        {
            if (null != OnEvent)
            {
                MItem objEvent = new MItemClass();

                objEvent.Properties["Type", NS_NPIMCLIENTSYNC_EVENT] = (int)type;
                OnEvent(objEvent);
            }
        }

        /// <summary>
        /// Called by NPIMProgress.ReportProgress with done in the range 0 to 1000 and a fixed total
        /// of 1000.
        /// </summary>
        public void DispatchEventProgress(
            long done,
            long total)
        {
            if (null != OnEvent)
            {
                MItem objEvent = new MItemClass();

                objEvent.Properties["Type", NS_NPIMCLIENTSYNC_EVENT] = (int)EMSingleClickSyncEventType.ClientSyncEventType_progress;
                objEvent.Properties["Done", NS_NPIMCLIENTSYNC_EVENT] = done;
                objEvent.Properties["Total", NS_NPIMCLIENTSYNC_EVENT] = total;

                OnEvent(objEvent);
            }
        }

        /// <summary>
        /// Drops the session and progress objects but keeps the serial number and configuration, so
        /// Init is not needed again.
        /// </summary>
        public void Clear()
        {
            ClearImpl(false);
        }

        public bool Init(
            string strSerialNumber)
        {
            return Init(strSerialNumber, false);
        }

        /// <summary>
        /// Worked trace: ClearImpl(true) nulls config, and InitConfig writes Support as 1 when the
        /// task summary succeeds, 7 when it fails, or 6 when no session could be opened. Only 1
        /// makes this return true. With ignoreSelectDevice set, a failing device selection is only
        /// traced, and the partly set-up session is kept.
        /// </summary>
        public bool Init(
            string strSerialNumber,
            bool ignoreSelectDevice)
        {
            ClearImpl(true);

            InitConfig(strSerialNumber, ignoreSelectDevice);

            return 1 == Convert.ToInt32(Configuration.Properties["Support", NS_NPIMCLIENTSYNC_CONFIG]);
        }

        public void ShowConfig()
        {
            using (new PCSyncThread()) // just to ensure editing doesn't get confused
            {
                CheckConfig();

                int action = (int)TaskAction.TA_NONE;
                NPIMTaskAccess access = GetTaskAccess();
                if (null != access)
                {
                    // The empty task name and the ref action are filled in by the session. Only
                    // TA_RUN sets SyncOnOk, and nothing here resets it except a later Init
                    // rebuilding the configuration.
                    access.EditTask(String.Empty, ref action);

                    if (action == (int)TaskAction.TA_RUN)
                    {
                        Configuration.Properties["SyncOnOk", NS_NPIMCLIENTSYNC_CONFIG] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Matches the process name without regard to case and kills only the first match.
        /// Exceptions from Kill reach the caller, unless the caller is GetTaskAccess, whose try
        /// block catches them.
        /// </summary>
        public void ClosePcSyncIfExists()
        {          
            Process[] processlist = Process.GetProcesses();
            foreach (Process theprocess in processlist) {

                if (theprocess.ProcessName.Equals(
                    "PcSync2", StringComparison.InvariantCultureIgnoreCase))
                {
                    theprocess.Kill();
                    return;
                }
            }
        }

        public void ShowLog()
        {
            using (new PCSyncThread()) // just to ensure editing doesn't get confused
            {
                CheckConfig();

                NPIMTaskAccess access = GetTaskAccess();
                if (null != access)
                {
                    access.DisplayLog(String.Empty);
                }
            }
        }

        /// <summary>
        /// syncRunning is set before the task starts so that AbortSync knows to wait on the
        /// progress object. The finally block always sends one logs event. Its status is succeeded
        /// only when RunTask returned S_OK or S_FALSE; otherwise it is none, with the error text
        /// attached.
        /// </summary>
        public void StartSync()
        {
            string userErrorXml = string.Empty;
            EMClientSyncStatus endStatus = EMClientSyncStatus.ClientSyncStatus_none;
            EMClientSyncDirection endDirection = EMClientSyncDirection.ClientSyncDirection_both;
            try
            {
                syncRunning = true;
                // Starting from E_FAIL makes a missing session count as a failed sync.
                uint hr = HRESULT.E_FAIL;
                using (new PCSyncThread())
                {
                    CheckConfig();

                    NPIMTaskAccess access = GetTaskAccess();
                    if (null != access)
                    {
                        // GetProgress hands the task the same progress instance that AbortSync
                        // will later fetch and signal.
                        hr = (uint)access.RunTask(String.Empty, GetProgress());
                    }
                    // Disposes the session, drops the progress object and clears syncRunning. The
                    // next StartSync therefore reopens the session, which kills the external sync
                    // process again.
                    ClearImpl(false);
                }

                //Seeing possible timing issues with PC Sync, slowing it down
                System.Threading.Thread.Sleep(5000);

                if (HRESULT.Succeeded(hr))
                {
                    endStatus = EMClientSyncStatus.ClientSyncStatus_succeeded;
                }
                else
                {
                    userErrorXml = ExceptionHelper.NewMPlatformErrorXml(hr, "Failure during PIM sync");
                }
            }
            catch (Exception exec)
            {
                ExceptionHelper.ProcessUnhandledExceptionEventLogNoConf(exec);
                // The plain exception message is used as the error text, not XML built by
                // ExceptionHelper.
                userErrorXml = exec.Message;
            }
            finally
            {
                syncRunning = false;
                DispatchEventLog(
                    String.Empty, 
                    NPIMCLIENTSYNC_CLSID,
                    endDirection,
                    endStatus,
                    userErrorXml);
            }
        }

        public bool QueryCapability(
            int capability)
        {
            // The int is cast straight to the enum. Only the abort and multi-synchronization
            // capabilities are reported true; unknown values give false.
            switch ((EMClientSyncCapability)capability)
            {
                case EMClientSyncCapability.ClientSyncCapability_abortsynchronization:
                    return true;
                case EMClientSyncCapability.ClientSyncCapability_multisynchronization:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// During a sync, blocks until the sync tool calls Term or Term2 on the progress object;
        /// the aborted event is sent only after that. With no sync running it is sent at once.
        /// </summary>
        public void AbortSync()
        {
            // Throws when Init has not run.
            CheckConfig();

            if (syncRunning)
            {
                // While the sync runs, progress still holds the instance passed to RunTask.
                // SetAborted makes its Aborted method return 1 so the task can stop.
                // WaitAbortEvent has no timeout.
                NPIMProgress prog = GetProgress();
                prog.SetAborted();
                prog.WaitAbortEvent();
            }

            EMClientSyncDirection endDirection = EMClientSyncDirection.ClientSyncDirection_both;
            // The aborted event always reports direction both and status succeeded.
            EMClientSyncStatus endStatus = EMClientSyncStatus.ClientSyncStatus_succeeded;
            DispatchEventAbort(
                String.Empty, 
                NPIMCLIENTSYNC_CLSID,
                endDirection,
                endStatus);
        }

        //
        // Implementation
        //
        private NPIMTaskAccess GetTaskAccess()
        {
            return GetTaskAccess(false);
        }

        /// <summary>
        /// Worked trace: SelectDevice is tried up to 5 times, with a 1-second sleep after each
        /// E_PENDING. Any other failure throws at once, and success leaves the loop. Five E_PENDING
        /// results in a row take about 5 seconds and end in the unsupported-device exception. The
        /// session is opened only when none is cached.
        /// </summary>
        private NPIMTaskAccess GetTaskAccess(bool ignoreSelectDevice)
        {
            if (null == taskAccess)
            {
                try
                {
                    ClosePcSyncIfExists(); // Before init need to kill PcSync for access to it

                    taskAccess = new NPIMTaskAccess();

                    taskAccess.CreateTaskAccess();
                    
                    // The window handle is narrowed to int for the session's Init. The value this
                    // call returns is replaced by the first SelectDevice result.
                    uint hr = (uint)taskAccess.Init((int)hwndParent);
                    int retries = 0;
                    do
                    {
                        retries++;
                        hr = (uint)taskAccess.SelectDevice(String.Empty, serialNumber, String.Empty);
                        
                        if (hr == HRESULT.E_PENDING)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        else if (!HRESULT.Succeeded(hr))
                        {
                            Exception e = new Exception("ITaskAccess2.SelectDevice method failed");
                            e.Data["HRESULT"] = hr;
                            throw e;
                        }
                    } while (retries < 5 && !HRESULT.Succeeded(hr));
                    
                    if (hr == HRESULT.E_PENDING)
                    {
                        Exception e = new Exception("Connected Nokia device is not supported by PC Sync");
                        e.Data["serial"] = serialNumber;
                        throw e;
                    }
                }
                catch (Exception exec)
                {
                    // With ignoreSelectDevice set, the error is only traced and taskAccess keeps
                    // the partly set-up session, which is returned. Otherwise the caller gets
                    // null.
                    if (ignoreSelectDevice)
                    {
                        Trace.WriteLine(exec.Message);
                    }
                    else
                    {
                        ExceptionHelper.ProcessUnhandledExceptionLogOnly(exec);
                        // Released and dropped so the next call tries again from scratch.
                        if (null != taskAccess)
                        {
                            taskAccess.Dispose();
                        }
                        taskAccess = null;
                    }
                }
            }

            return taskAccess;
        }

        /// <summary>
        /// NPIMProgress.Init resets the abort flag, the wait event and the accumulated progress.
        /// </summary>
        private NPIMProgress GetProgress()
        {
            if (null == progress)
            {
                progress = new NPIMProgress();
                progress.Init(this, hwndParent);
            }

            return progress;
        }

        /// <summary>
        /// Returns 0 when the process has no main window or the lookup throws.
        /// </summary>
        private long GetWindowHandle()
        {
            try
            {
                return (long)Process.GetCurrentProcess().MainWindowHandle;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The serial number must be stored before GetTaskAccess, because SelectDevice reads it.
        /// configInitialized is set early, so it stays true even if a later step fails.
        /// </summary>
        private void InitConfig(
            string strSerialNumber,
            bool ignoreSelectDevice)
        {
            serialNumber = strSerialNumber;

            configInitialized = true;

            hwndParent = GetWindowHandle();

            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Configuration.Properties["Version", NS_NPIMCLIENTSYNC_CONFIG] = version;

            NPIMProgress prog = GetProgress();
            // Init runs again on an instance GetProgress may have just initialized; both calls
            // pass the same arguments.
            prog.Init(this, hwndParent);

            NPIMTaskAccess access = GetTaskAccess(ignoreSelectDevice);
            if (null != access)
            {
                uint hr = HRESULT.S_OK;
                string note = string.Empty;
                try
                {
                    // A throwing GetTaskSummary is treated the same as E_FAIL. On success, note
                    // holds the task-summary XML.
                    hr = (uint)access.GetTaskSummary(String.Empty, ref note);
                }
                catch (Exception)
                {
                    hr = HRESULT.E_FAIL;
                }

                if (HRESULT.Succeeded(hr))
                {
                    // All seems to be well
                    Configuration.Properties["Support", NS_NPIMCLIENTSYNC_CONFIG] = 1;

                    NPIMConfigReader reader = new NPIMConfigReader();
                    // Example: a note with a category named "contacts" yields MimeTypes
                    // {"text/x-vcard"}. If the XML does not parse, Support stays 1 and no
                    // MimeTypes property is written.
                    if (reader.TryParse(note))
                    {
                        string[] mimeTypes = reader.GetMimeTypes();
                        Configuration.Properties["MimeTypes", NS_NPIMCLIENTSYNC_CONFIG] = mimeTypes;
                    }
                }
                else
                {
                    Configuration.Properties["Support", NS_NPIMCLIENTSYNC_CONFIG] = 1 + 2 + 4; // product doesn't support ITaskAccess2
                }
            }
            else
            {
                Configuration.Properties["Support", NS_NPIMCLIENTSYNC_CONFIG] = 2 + 4; // phone doesn't support PIM Sync
            }
        }

        /// <summary>
        /// Passing false keeps the serial number and configuration, as Clear and StartSync need.
        /// Passing true, as Init does, also forces CheckConfig to throw until InitConfig runs
        /// again.
        /// </summary>
        private void ClearImpl(bool clearPhoneConfig)
        {
            progress = null;
            syncRunning = false;

            if (null != taskAccess)
            {
                taskAccess.Dispose();
            }

            taskAccess = null;

            if (clearPhoneConfig)
            {
                configInitialized = false;
                serialNumber = string.Empty;
                config = null;
            }
        }

        private void CheckConfig()
        {
            if (!configInitialized)
            {
                throw new Exception("Object not initialized, please call Init method first!");
            }
        }

        //
        // Event dispatcher functions
        //
        private void DispatchEventLog(
            string mimeType,
            string title,
            EMClientSyncDirection direction,
            EMClientSyncStatus status,
            string error)
        {
            // ErrorXML is set, and the error written to the event log, only when the error text is
            // non-empty. A successful sync therefore sends the event without that property.
            if (null != OnEvent)
            {
                MItem objEvent = new MItemClass();

                // Event info
                objEvent.Properties["Type", NS_NPIMCLIENTSYNC_EVENT] = (int)EMSingleClickSyncEventType.ClientSyncEventType_logs;
                objEvent.Properties["MimeType", NS_NPIMCLIENTSYNC_EVENT] = mimeType;
                objEvent.Properties["Title", NS_NPIMCLIENTSYNC_EVENT] = title;
                objEvent.Properties["Direction", NS_NPIMCLIENTSYNC_EVENT] = (int)direction;
                objEvent.Properties["Status", NS_NPIMCLIENTSYNC_EVENT] = (int)status;
                if (!string.IsNullOrEmpty(error))
                {
                    objEvent.Properties["ErrorXML", NS_NPIMCLIENTSYNC_EVENT] = error;
                    ExceptionHelper.ProcessUnhandledExceptionEventLogNoConf(new Exception(error));
                }

                OnEvent(objEvent);
            }
        }

        private void DispatchEventAbort(
            string mimeType,
            string title,
            EMClientSyncDirection direction,
            EMClientSyncStatus status)
        {
            if (null != OnEvent)
            {
                MItem objEvent = new MItemClass();

                // Event info
                objEvent.Properties["Type", NS_NPIMCLIENTSYNC_EVENT] = (int)EMSingleClickSyncEventType.ClientSyncEventType_aborted;
                objEvent.Properties["MimeType", NS_NPIMCLIENTSYNC_EVENT] = mimeType;
                objEvent.Properties["Title", NS_NPIMCLIENTSYNC_EVENT] = title;
                objEvent.Properties["Direction", NS_NPIMCLIENTSYNC_EVENT] = (int)direction;
                objEvent.Properties["Status", NS_NPIMCLIENTSYNC_EVENT] = (int)status;

                OnEvent(objEvent);
            }
        }
    }
}
