// Stand-in for the platform maker's helper library (Nokia.NLib): error XML, exception logging,
// the lock around calls into the PC sync tool, and the tool's task actions.
using System;
using System.Security;
using System.Threading;

namespace Nokia.NLib
{
    public static class ExceptionHelper
    {
        public static string NewMPlatformErrorXml(uint hr, string message)
        {
            return "<error hresult=\"0x" + hr.ToString("X8") + "\">" + SecurityElement.Escape(message) + "</error>";
        }

        public static void ProcessUnhandledExceptionEventLogNoConf(Exception e)
        {
            Console.Error.WriteLine(e);
        }

        public static void ProcessUnhandledExceptionLogOnly(Exception e)
        {
            Console.Error.WriteLine(e);
        }
    }

    /// <summary>
    /// Marks a section that talks to the PC sync tool: such sections run one at a time across
    /// threads, from construction until Dispose.
    /// </summary>
    public sealed class PCSyncThread : IDisposable
    {
        private static readonly object ToolLock = new object();

        public PCSyncThread()
        {
            Monitor.Enter(ToolLock);
        }

        public void Dispose()
        {
            Monitor.Exit(ToolLock);
        }
    }

    public enum TaskAction
    {
        TA_NONE = 0,
        TA_RUN = 1
    }
}
