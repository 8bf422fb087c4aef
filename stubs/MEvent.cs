// Stand-in for the sync platform's event type library (Nokia.MPlatform.MEvent): the listener
// interface through which a plug-in's events reach the platform.
namespace Nokia.MPlatform.MEvent
{
    public interface IMEventListener
    {
        void OnEvent(object objEvent);
    }
}
