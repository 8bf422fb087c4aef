using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using IProgress3Lib;
using Nokia.MPlatform.MItems;
using Nokia.MPlatform.MEvent;

namespace NClientSync
{
    /// <summary>
    /// Progress sink handed to the sync tool during RunTask; it turns stage callbacks into progress
    /// events and carries the abort flag.
    /// </summary>
    [
        ComVisible(true),
        Guid("D8D80EDD-4F11-4b15-89B3-C663CDA25C3D"),
        ClassInterface(ClassInterfaceType.None)
    ]
    public class NPIMProgress : IProgress3
    {
        /// <summary>
        /// Overall progress is split evenly across this many stages.
        /// </summary>
        private const int STAGES_COUNT = 8;

        private NPIMClientSync m_pimSync;

        private bool m_bAborted;
        private long m_hwndParent;

        /// <summary>
        /// Per-stage increment added on each SetStageValue call, set by SetStageRange.
        /// </summary>
        private double[] m_dAdd = new double[STAGES_COUNT];

        private double m_dProgress;

        /// <summary>
        /// Set when the tool calls Term or Term2; AbortSync blocks on it.
        /// </summary>
        private AutoResetEvent m_AbortWaitEvent = new AutoResetEvent(false);

        /// <summary>
        /// Resets the abort flag and wait, progress and stage increments so a new sync starts from
        /// zero.
        /// </summary>
        public void Init(NPIMClientSync pimSync, long hwndParent)
        {
            m_pimSync = pimSync;
            m_bAborted = false;
            m_AbortWaitEvent.Reset();
            m_hwndParent = hwndParent;
            m_dProgress = 0;
            for (int i = 0; i < m_dAdd.Length; i++)
            {
                m_dAdd[i] = 0;
            }
        }

        public void SetAborted()
        {
            m_bAborted = true;
        }

        ///////////////////////////////
        // IProgress implementation //
        ///////////////////////////////

        // Aborts the operation. IProgress::Aborted will start returning True. Synchronous task should cancel itself. Asynchronous task should abort its asynchronous sub-call, then cancel itself. No more calls can be made before the operation is cancelled.
        public int Abort()
        {
            m_bAborted = true;
            return 0;
        }

        // Notifies the global operation was cancelled or aborted by the user. This method never returns True for Active-X engines directly linked to the conduit.
        public int Aborted()
        {
            if (m_bAborted)
            {
                return 1;
            }

            return 0;
        }

        // Returns the window handle of the application
        public int GetParentWnd()
        {
            // The handle is cut down to 32 bits for the interface.
            return (int)m_hwndParent;
        }

        // Defines the progress scale for synchronization stage sub-operations
        public int SetStageRange(Int16 Stage, Int16 Min, Int16 Max)
        {
            if (Stage >= 0 && Stage < STAGES_COUNT)
            {
                // A range of 0 to 50 gives 1/50 per step; an empty or reversed range counts as one
                // step, so there is no division by zero.
                m_dAdd[Stage] = 1.0 / Math.Max(1, Max - Min);
            }
            return 0;
        }

        // Updates the progress value of the current stage within the defined range above
        public int SetStageValue(Int16 Stage, Int16 Value)
        {
            // Stages outside 0..7 add nothing but still trigger a progress report.
            if (Stage >= 0 && Stage < STAGES_COUNT)
            {
                // Value is ignored; each call counts as one step, so repeated values still advance
                // progress.
                m_dProgress += m_dAdd[Stage];
            }

            ReportProgress();

            return 0;
        }

        // Notifies the application the module is terminating
        public int Term()
        {
            m_AbortWaitEvent.Set();
            return 0;
        }

        // Closes the current progress window and returns to stage-based progress
        public int Term2()
        {
            m_AbortWaitEvent.Set();
            return 0;
        }

        // Defines the progress range of a simple operation
        public void SetRange(Int16 Min, Int16 Max)
        {
            // nothing to implement
        }

        // Displays the progress value
        public void SetValue(Int16 Val)
        {
            // nothing to implement
        }

        // Notifies the end of the current stage: 100% progress and move to the next stage
        public int SetStageComplete(Int16 Stage)
        {
            //// nothing to implement
            return 0;
        }

        // Clears the progress display
        public void Clear(string NewText)
        {
            // nothing to implement
        }

        // Ask to display the completion state after a successfull synchronization
        public int ShowComplete()
        {
            return 0;
        }

        /////////////////////////////
        // IXProgress3 Implementation 
        /////////////////////////////

        //Retrieves synchronization friendly names in application priority list order
        public int GetFriendlyName(Int16 Side, Int16 DataType, ref string pFriendlyName)
        {
            return 0;
        }

        //Initializes the error reporting system
        public int Init(Int16 Reporting, string iLogFile, Int16 iLogLevel, string iTitle)
        {
            return 0;
        }

        //Logs information in the log file
        public int Log(string Text, string Title, Int16 Level)
        {
            return 0;
        }

        //Logs information in the log file
        public int LogEx(Int16 Action, int Val1, int Val2, int Val3, string Str1, string Str2, string Str3)
        {
            return 0;
        }

        //Asks user a question
        public int Query(string PreText, string PostText, string Title, string Option1, string Option2, string Option3, string Option4, string Option5, Int16 Buttons, int Beep)
        {
            return 0;
        }

        //Reports synchronization error to user
        public Int16 Report(string Text, string Title, Int16 Buttons, int Beep)
        {
            return 0;
        }

        //Defines the synchronization application text of the progress window
        public void SetAppText(string AppText)
        {
            // nothing to implement
        }

        //Defines the synchronized data name of the progress window
        public int SetFriendlyName(Int16 Side, Int16 DataTypeMask, string FriendlyName)
        {
            return 0;
        }

        //Supplies the count of application stages
        public int SetMaxStages(Int16 MaxStages)
        {
            return 0;
        }

        //Moves progress to a new stage of progress
        public int SetStage(Int16 Stage)
        {
            return 0;
        }

        //Sets the state to paused or running for a stage.
        public int SetStageState(Int16 Stage, Int16 State)
        {
            return 0;
        }

        //Defines the synchronization application name of the progress window.
        public int SetStageText(Int16 Stage, string StageText)
        {
            return 0;
        }

        //Defines the text of the progress window
        public void SetSynchText(string SynchText)
        {
            return;
        }

        protected void ReportProgress()
        {
            // Scaled to per mille of all stages and capped at 1000; for example 3 complete stages
            // give 3/8 of 1000, which is 375.
            long doneValue = Math.Min(1000L, (long)(m_dProgress / STAGES_COUNT * 1000));
            if (null != m_pimSync)
            {
                m_pimSync.DispatchEventProgress(doneValue, 1000L);
            }
        }

        /// <summary>
        /// Blocks with no timeout until the tool calls Term or Term2.
        /// </summary>
        public void WaitAbortEvent()
        {
            m_AbortWaitEvent.WaitOne();
        }

    }

    /// <summary>
    /// HRESULT codes compared as unsigned values, since the task calls are cast to uint.
    /// </summary>
    internal class HRESULT
    {
        public const uint S_OK = 0;
        public const uint S_FALSE = 1;
        public const uint E_FAIL = 0x80004005;
        public const uint E_PENDING = 0x8000000A;
        public const uint E_INIT_FAILED = 0x800106BA;
        /// <summary>
        /// S_FALSE also counts as success.
        /// </summary>
        public static bool Succeeded(uint hresult)
        {
            return hresult == S_OK || hresult == S_FALSE;
        }
    }
}
