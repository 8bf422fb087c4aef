/*
 * Signature of OnEvent; each handler receives one event property item.
 */
using System.Runtime.InteropServices;
using Nokia.MPlatform.MItems;

namespace NClientSync
{
    [ComVisibleAttribute(false)]
    public delegate void OnEventDelegate(object objEvent);
}
