// Stand-in for the sync platform's synchronization service type library
// (Nokia.MPlatform.MSynchronizationService): the interface the platform calls a client sync
// plug-in through, and the enums of its events and capabilities.
using Nokia.MPlatform.MItems;

namespace Nokia.MPlatform.MSynchronizationService
{
    public interface IMClientSync
    {
        MItem Configuration { get; }
        bool Init(string strSerialNumber);
        void Clear();
        void ShowConfig();
        void ShowLog();
        void StartSync();
        void AbortSync();
        bool QueryCapability(int capability);
    }

    public enum EMSingleClickSyncEventType
    {
        ClientSyncEventType_progress = 1,
        ClientSyncEventType_logs = 2,
        ClientSyncEventType_aborted = 3
    }

    public enum EMClientSyncStatus
    {
        ClientSyncStatus_none = 0,
        ClientSyncStatus_succeeded = 1
    }

    public enum EMClientSyncDirection
    {
        ClientSyncDirection_both = 3
    }

    public enum EMClientSyncCapability
    {
        ClientSyncCapability_abortsynchronization = 1,
        ClientSyncCapability_multisynchronization = 2
    }
}
