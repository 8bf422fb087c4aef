// Stand-in for the PC sync tool's task access object, the class that NPIMTaskAccess creates by
// CLSID and calls by name. The phones it sees are files: a connected phone with serial N is
// N.xml, holding its task summary, in the folder named by PCSYNC_DEVICES (else stubs/devices
// under the current folder); its sync log is N.log beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using IProgress3Lib;
using Nokia.NLib;

namespace TaskAccessLib
{
    [Guid("94c8cfb2-0003-4aba-b620-a4a1153acea1")]
    public class TaskAccess
    {
        private const int S_OK = 0;
        private const int E_PENDING = unchecked((int)0x8000000A);
        private const int E_ABORT = unchecked((int)0x80004004);
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int MaxStages = 8;
        private const short StepsPerStage = 4;

        private string selectedDevice;

        /// <summary>
        /// Makes Type.GetTypeFromCLSID of this class's Guid return this class, as installing the
        /// tool registers it; under Mono that lookup goes through RuntimeType.clsid_types first.
        /// </summary>
        public static void Register()
        {
            FieldInfo field = typeof(Type).Assembly.GetType("System.RuntimeType")
                .GetField("clsid_types", BindingFlags.NonPublic | BindingFlags.Static);
            Dictionary<Guid, Type> types = (Dictionary<Guid, Type>)field.GetValue(null);
            if (null == types)
            {
                types = new Dictionary<Guid, Type>();
                field.SetValue(null, types);
            }
            types[typeof(TaskAccess).GUID] = typeof(TaskAccess);
        }

        public int Init(int hWndParent)
        {
            return S_OK;
        }

        public int SelectDevice(string DeviceName, string DeviceID, string DeviceModel)
        {
            if (String.IsNullOrEmpty(DeviceID))
            {
                return E_INVALIDARG;
            }
            string path = Path.Combine(DevicesFolder(), DeviceID + ".xml");
            if (!File.Exists(path))
            {
                return E_PENDING;
            }
            selectedDevice = path;
            return S_OK;
        }

        public int GetTaskSummary(string ControlFile, ref string SummaryText)
        {
            if (null == selectedDevice)
            {
                return E_FAIL;
            }
            SummaryText = File.ReadAllText(selectedDevice);
            return S_OK;
        }

        /// <summary>
        /// The settings dialog: shows the phone's categories and asks whether to sync now.
        /// </summary>
        public int EditTask(string ControlFile, ref int ReturnValue)
        {
            if (null == selectedDevice)
            {
                return E_FAIL;
            }
            Console.WriteLine("Categories: " + String.Join(", ", Categories()));
            Console.Write("Synchronize now? [y/N] ");
            string answer = Console.ReadLine();
            ReturnValue = (int)("y".Equals((answer ?? "").Trim(), StringComparison.OrdinalIgnoreCase) ? TaskAction.TA_RUN : TaskAction.TA_NONE);
            return S_OK;
        }

        public int DisplayLog(string ControlFile)
        {
            if (null == selectedDevice)
            {
                return E_FAIL;
            }
            string log = LogPath();
            Console.WriteLine(File.Exists(log) ? File.ReadAllText(log) : "The sync log is empty.");
            return S_OK;
        }

        /// <summary>
        /// One stage per category, reported step by step to the progress sink until done or
        /// aborted; either way the sink gets Term and the phone's log a line.
        /// </summary>
        public int RunTask(string ControlFile, object lpProgress)
        {
            if (null == selectedDevice)
            {
                return E_FAIL;
            }
            IProgress3 progress = (IProgress3)lpProgress;
            string[] categories = Categories().Take(MaxStages).ToArray();
            int hr = S_OK;
            for (short stage = 0; stage < categories.Length && hr == S_OK; stage++)
            {
                progress.SetStageRange(stage, 0, StepsPerStage);
                for (short step = 1; step <= StepsPerStage; step++)
                {
                    if (0 != progress.Aborted())
                    {
                        hr = E_ABORT;
                        break;
                    }
                    Thread.Sleep(25);
                    progress.SetStageValue(stage, step);
                }
            }
            File.AppendAllText(LogPath(), DateTime.Now.ToString("s")
                + (hr == S_OK ? " synchronised " + String.Join(", ", categories) : " aborted") + Environment.NewLine);
            progress.Term();
            return hr;
        }

        public int Term()
        {
            selectedDevice = null;
            return S_OK;
        }

        private static string DevicesFolder()
        {
            return Environment.GetEnvironmentVariable("PCSYNC_DEVICES") ?? Path.Combine("stubs", "devices");
        }

        private string LogPath()
        {
            return Path.ChangeExtension(selectedDevice, ".log");
        }

        private string[] Categories()
        {
            XmlDocument summary = new XmlDocument();
            summary.Load(selectedDevice);
            return summary.SelectNodes("//category/@name").Cast<XmlNode>().Select(n => n.Value).ToArray();
        }
    }
}
