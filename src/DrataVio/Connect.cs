/*
 * Implements the COM add-in lifecycle interface: on connection it keeps the host application
 * object and the add-in instance it receives, and its other callbacks do nothing.
 */
using System;
using Microsoft.Win32;
using Extensibility;
using System.Windows.Forms;
using System.Timers;
using ExcelDna.Integration;  

namespace DrataVio
{
    public class Connect : IDTExtensibility2
    {
        object applicationObject;
        object addinInstance;

        public Connect() { }

        public void OnConnection(object application,
            ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            // Kept in fields so both objects outlive this callback; they stay null until the host
            // connects.
            applicationObject = application;
            addinInstance = AddInInst;
        }

        /// Implements the OnDisconnection method of the IDTExtensibility2 interface.
        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

    }
}
