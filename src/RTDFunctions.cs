/*
 * Exposes static functions to Excel: one subscribes a cell to the DrataVio.Controller RTD server,
 * and the rest read or write settings through the RTDProperties singleton, returning an empty
 * string or "False" when a value is unset. Passwords are base64-encoded on write and decoded on
 * read. SetProxy stores every setting, releases the properties instance and then asks the
 * controller to reconnect by setting a flag under Controller._locker and pulsing it.
 */
using System;
using ExcelDna.Integration;
using ExcelDna.Integration.Rtd;
using System.Windows.Forms;
using DrataVio;


public static class RtdFunctions
{

    public static object PeltavelSubscribe(string itemPath, string field)
    {
        // A null server name means the RTD server runs locally; each distinct itemPath and field
        // pair becomes its own topic, and Excel recalculates the cell when the server reports new
        // data.
        return XlCall.RTD("DrataVio.Controller", null, itemPath, field);
    }


    public static int GetThrottleValue()
    {
        string val = RTDProperties.getInstance().get(Constants.THROTTLE_VALUE_KEY);
        // A missing (null) value converts to 0; non-numeric text throws FormatException.
        return Convert.ToInt32(val);
    }




    public static string GetRTDVersion()
    {
        return Constants.VERSION_ID;
    }

    public static void SetThrottleValue(Int32 value)
    {
        RTDProperties.getInstance().set(Constants.THROTTLE_VALUE_KEY, value);
    }

    public static string GetProxyIP()
    {
        string proxyVal = RTDProperties.getInstance().get(Constants.PROXY_IP_KEY);
        if ((!string.IsNullOrEmpty(proxyVal)))
            return proxyVal;
        else return "";
    }

    public static string GetProxyPort()
    {
        string proxyVal = RTDProperties.getInstance().get(Constants.PROXY_PORT_KEY);
        if ((!string.IsNullOrEmpty(proxyVal)))
            return proxyVal;
        else
            return "";
    }

    public static string GetProxyUserName()
    {
        string proxyVal = RTDProperties.getInstance().get(Constants.PROXY_USERNAME_KEY);
        if ((!string.IsNullOrEmpty(proxyVal)))
            return proxyVal;
        else
            return "";
    }

    public static string GetProxyPassword()
    {
        string proxyVal = RTDProperties.getInstance().get(Constants.PROXY_PASSWORD_KEY);
        // The stored value is base64 text written by SetProxy, so it is decoded before being
        // returned.
        if ((!string.IsNullOrEmpty(proxyVal)))
            return Controller.base64Decode(proxyVal);
        else
            return "";
    }

    public static string GetUserName()
    {
        string userName = RTDProperties.getInstance().get(Constants.USERNAME_KEY);
        if ((!string.IsNullOrEmpty(userName)))
            return userName;
        else return "";
    }

    public static string GetPassword()
    {
        string password = RTDProperties.getInstance().get(Constants.PASSWORD_KEY);
        if ((!string.IsNullOrEmpty(password)))
            return Controller.base64Decode(password);
        else return "";
    }

    public static string GetProxySetting()
    {
        string proxyEnabledVal = RTDProperties.getInstance().get(Constants.PROXY_ENABLED_KEY);
        // An unset value falls back to the literal text "False", not a bool.
        if ((!string.IsNullOrEmpty(proxyEnabledVal)))
            return proxyEnabledVal;
        else
            return "False";
    }

    public static string GetLoginSetting()
    {
        string loginEnabledVal = RTDProperties.getInstance().get(Constants.LOGIN_ENABLED_KEY);
        if ((!string.IsNullOrEmpty(loginEnabledVal)))
            return loginEnabledVal;
        else
            return "False";
    }

    public static string GetProxyLoginSetting()
    {
        string proxyLoginEnabledVal = RTDProperties.getInstance().get(Constants.PROXY_LOGIN_ENABLED_KEY);
        if ((!string.IsNullOrEmpty(proxyLoginEnabledVal)))
            return proxyLoginEnabledVal;
        else
            return "False";
    }

    public static void SetProxy(string proxyEnabled, string loginEnabled, string proxyLoginEnabled, string ip, string port, string username, string password, string proxyPassword, string proxyUsername)
    {
        RTDProperties.getInstance().set(Constants.PROXY_IP_KEY, ip);
        RTDProperties.getInstance().set(Constants.PROXY_PORT_KEY, port);
        RTDProperties.getInstance().set(Constants.USERNAME_KEY, username);
        RTDProperties.getInstance().set(Constants.PASSWORD_KEY, Controller.base64Encode(password));
        RTDProperties.getInstance().set(Constants.PROXY_ENABLED_KEY, proxyEnabled);
        RTDProperties.getInstance().set(Constants.LOGIN_ENABLED_KEY, loginEnabled);

        RTDProperties.getInstance().set(Constants.PROXY_LOGIN_ENABLED_KEY, proxyLoginEnabled);
        RTDProperties.getInstance().set(Constants.PROXY_USERNAME_KEY, proxyUsername);
        RTDProperties.getInstance().set(Constants.PROXY_PASSWORD_KEY, Controller.base64Encode(proxyPassword));


        // Runs only after all nine values are written, and the reconnect request follows it.
        RTDProperties.disposeInstance();
        RequestReconnect();
    }

    public static void RequestReconnect()
    {
        // If a reconnect is already pending, only a message box is shown and the flag is not set
        // again.
        if (Controller.reconnectNeeded)
        {
            MessageBox.Show("Already in Reconnecting state.");
        }
        else
        {
            lock (Controller._locker)
            {
                Controller.reconnectNeeded = true;
                // Pulse must run while _locker is held, or Monitor throws
                // SynchronizationLockException; it wakes one thread waiting on that lock, which
                // can then see reconnectNeeded as true.
                System.Threading.Monitor.Pulse(Controller._locker);
            }
        }
    }
}
