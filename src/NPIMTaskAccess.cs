/*
 * Wraps a COM object created from a fixed class ID; each method calls the same-named COM member by
 * late binding through InvokeMember and casts its result to int. CreateTaskAccess must run first,
 * because every other call goes through the object it stores. For ByRef parameters, a
 * ParameterModifier lets the COM side write into the argument array, and the value is copied out
 * from there. Disposal calls Term and then releases the COM reference.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Reflection;

namespace NClientSync
{
    // PIM Task access
    [ComVisibleAttribute(false)]
    class NPIMTaskAccess : IDisposable
    {
        /// <summary>
        /// Null before CreateTaskAccess and after disposal. Dispose uses this to decide whether
        /// Term and the release are still needed.
        /// </summary>
        private Object m_taskAccess;

        public void CreateTaskAccess()
        {
            // The object stays untyped, so all calls on it are made by member name.
            m_taskAccess = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("94c8cfb2-0003-4aba-b620-a4a1153acea1")));
        }

        public int DisplayLog(String ControlFile)
        {
            return (int)m_taskAccess.GetType().InvokeMember("DisplayLog", BindingFlags.InvokeMethod, null, m_taskAccess, new object[] {ControlFile});
        }

        public int EditTask(String ControlFile, ref int ReturnValue)
        {
            // The argument array also carries output: after the call, slot 1 holds what the COM
            // method wrote to its ByRef parameter.
            object[] param = new object[2];
            param[0] = ControlFile;
            param[1] = ReturnValue;

            ParameterModifier[] mods = new ParameterModifier[1];
            mods[0] = new ParameterModifier(2);

            mods[0][0] = false;					// 'ControlFileName' param, ByVal.
            mods[0][1] = true;					// 'ReturnValue' param, ByRef.

            int retValue = (int)m_taskAccess.GetType().InvokeMember("EditTask", BindingFlags.InvokeMethod, null, m_taskAccess, param, mods, null, null);

            // Copies the written-back value into the caller's ref argument.
            ReturnValue = (int)param[1];

            return retValue;
        }

        public int GetTaskSummary(String ControlFile, ref String SummaryText)
        {
            object[] param = new object[2];
            param[0] = ControlFile;
            param[1] = SummaryText;

            ParameterModifier[] mods = new ParameterModifier[1];
            mods[0] = new ParameterModifier(2);

            mods[0][0] = false;					// 'ControlFileName' param, ByVal.
            mods[0][1] = true;					// 'SummaryText' param, ByRef.

            int retValue = (int)m_taskAccess.GetType().InvokeMember("GetTaskSummary", BindingFlags.InvokeMethod, null, m_taskAccess, param, mods, null, null);

            // This is the same write-back as in EditTask, here carrying a string.
            SummaryText = (String)param[1];

            return retValue;
        }

        public int Init(int hWndParent)
        {
            return (int)m_taskAccess.GetType().InvokeMember("Init", BindingFlags.InvokeMethod, null, m_taskAccess, new object[] { hWndParent });
        }

        public int NewTask(String ControlFile, ref int ReturnValue)
        {
            object[] param = new object[2];
            param[0] = ControlFile;
            param[1] = ReturnValue;

            ParameterModifier[] mods = new ParameterModifier[1];
            mods[0] = new ParameterModifier(2);

            mods[0][0] = false;					// 'ControlFileName' param, ByVal.
            mods[0][1] = true;					// 'ReturnValue' param, ByRef.

            int retValue = (int)m_taskAccess.GetType().InvokeMember("NewTask", BindingFlags.InvokeMethod, null, m_taskAccess, param, mods, null, null);

            ReturnValue = (int)param[1];

            return retValue;
        }

        public int ResetTask(String ControlFile, short DataTypes)
        {
            // DataTypes is boxed as a short, so the COM member receives a 16-bit integer.
            return (int)m_taskAccess.GetType().InvokeMember("ResetTask", BindingFlags.InvokeMethod, null, m_taskAccess, new object[] { ControlFile, DataTypes });
        }

        public int RunTask(String ControlFile, Object lpProgress)
        {
            return (int)m_taskAccess.GetType().InvokeMember("RunTask", BindingFlags.InvokeMethod, null, m_taskAccess, new object[] { ControlFile, lpProgress });
        }

        public int SelectDevice(String DeviceName, String DeviceID, String DeviceModel)
        {
            return (int)m_taskAccess.GetType().InvokeMember("SelectDevice", BindingFlags.InvokeMethod, null, m_taskAccess, new object[] { DeviceName, DeviceID, DeviceModel });
        }

        public int Term()
        {
            return (int)m_taskAccess.GetType().InvokeMember("Term", BindingFlags.InvokeMethod, null, m_taskAccess, new object[] { });
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Suppressing finalization keeps the finalizer from repeating cleanup that explicit
            // disposal has already done.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_taskAccess != null)
            {
                // Errors from Term are swallowed, so the COM reference is still released and
                // disposal does not throw.
                try { Term(); }
                catch (Exception) { }
                // A managed task access is no COM wrapper and has no reference to release.
                if (Marshal.IsComObject(m_taskAccess))
                {
                    Marshal.ReleaseComObject(m_taskAccess);
                }
            }

            // Clearing the field makes any later Dispose call skip Term and the release.
            m_taskAccess = null;
        }

        ~NPIMTaskAccess()
        {
            // The disposing flag is not checked, so a finalizer call still runs Term and the
            // release.
            this.Dispose(false);
        }
    }
}
