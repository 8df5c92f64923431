// Stand-in for Excel-DNA's ExcelDna.Integration assembly and for the part of Excel behind it,
// neither of which is to be had here. It holds only the members that the add-in calls, plus the
// few calls a host (the example, the tests) makes in Excel's place.
using System;
using ExcelDna.Integration.Rtd;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    public delegate object UnhandledExceptionHandler(object exceptionObject);

    public static class ExcelIntegration
    {
        private static UnhandledExceptionHandler handler;

        public static void RegisterUnhandledExceptionHandler(UnhandledExceptionHandler exceptionHandler)
        {
            handler = exceptionHandler;
        }

        /// <summary>
        /// Host side: the value a cell shows when its worksheet function threw.
        /// </summary>
        public static object HandleUnhandledException(object exceptionObject)
        {
            return handler == null ? exceptionObject : handler(exceptionObject);
        }
    }

    public static class XlCall
    {
        public static object RTD(string progId, string server, params string[] topics)
        {
            return RtdHost.Rtd(progId, server, topics);
        }
    }
}
