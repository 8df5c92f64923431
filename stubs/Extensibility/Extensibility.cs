// Stand-in for Office's Extensibility assembly (the COM add-in interface that Office calls on a
// COM add-in), which is not to be had here. It holds only what DrataVio.Connect uses.
using System;

namespace Extensibility
{
    public enum ext_ConnectMode
    {
    }

    public enum ext_DisconnectMode
    {
    }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}
