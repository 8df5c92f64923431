/*
 * On load, turns unhandled worksheet-function exceptions into cell text: a marker followed by the
 * exception details.
 */
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelDna.Integration.Rtd;

public class AsyncTestAddIn : IExcelAddIn
{
    public void AutoOpen()
    {
        ExcelIntegration.RegisterUnhandledExceptionHandler(ex => "!!! EXCEPTION: " + ex.ToString());
    }

    public void AutoClose()
    {
    }

}
