/*
 * Holds shared static settings for the real-time data add-in: protocol separators, ticker type
 * codes, and the keys used to look up URLs, streamer IDs, proxy and login values in a properties
 * store. The readonly strings are fixed, while the non-readonly statics (proxy flags and
 * credentials, RTD link, timeout, session and connection flags) are process-wide mutable state
 * that any code can change. formatDate turns an eight-character year-month-day string into
 * month/day/two-digit-year text.
 */
using System;
using ExcelDna.Integration.Rtd;


namespace DrataVio
{
    class Constants
    {

        //version number
        public static readonly string VERSION_ID = "1.2";

        //Terminator, delimeter, token values and keys for RTD protocol
        public static readonly string TERMINATOR = "?";
        public static readonly string TUPLE_SEP = "|";
        public static readonly string FIELD_SEP = ":";

        //ticker key
        public static readonly string TICKER_KEY = "TICKER";

        public static string SESSION_ID = "SESSION_ID";

        //ticker type
        public static readonly string TICKER_TYPE_EQUITY = "EQUITY";
        /// <summary>
        /// Together with EQUITY above, the five ticker type codes line up, in order, with the five
        /// streaming URL keys and the five streamer ID keys below.
        /// </summary>
        public static readonly string TICKER_TYPE_OPTIONS = "OPTIONS";
        public static readonly string TICKER_TYPE_OPTIONS_MONTAGE = "OPREG";
        public static readonly string TICKER_TYPE_EQUITY_MONTAGE = "EQREG";
        public static readonly string TICKER_TYPE_DELAYED = "DELAYED";

        //streamer URL keys
        public static readonly string EQUITY_URL_KEY = "equityStreamingURL";
        public static readonly string OPTIONS_URL_KEY = "optionStreamingURL";
        public static readonly string OPTIONS_MONTAGE_URL_KEY = "optionRegStreamingURL";
        public static readonly string EQUITY_MONTAGE_URL_KEY = "equityRegStreamingURL";
        public static readonly string DELAYED_URL_KEY = "delayedStreamingURL";

        //snap and fundamental data urls
        public static readonly string SNAP_URL_KEY = "snapDataURL";
        public static readonly string FUNDAMENTAL_URL_KEY = "fundamentalDataURL";

        public static readonly string UNSUBSCRIBE_URL_KEY = "unSubscribeURL";
        public static readonly string RESUBSCRIBE_URL_KEY = "reSubscribeURL";


        //RTD update key and RTD link key
        public static readonly string RTD_BUILD_UPDATE_KEY = "is_updated";
        public static readonly string RTD_LINK_KEY = "build_link";
        /// <summary>
        /// Not readonly, so any code can change it; starts false.
        /// </summary>
        public static bool isProxyEnabled = false;

        public static bool isProxyLoginEnabled = false;

        //proxy  authentication username and password
        public static string PROXY_USERNAME = null;
        public static string PROXY_PASSWORD = null;

        //RTD_LINK read from config file or updater
        public static string RTD_LINK = null;


        //timeout parameter
        public static int TIMEOUT = 0;


        //flag to be used to invalidate cache
        public static bool sessionExpiredFlag = false;
        public static bool unableToConnectFlag = false;
        /// <summary>
        /// These connection-state flags start false; as plain statics they are shared across
        /// threads and have no synchronisation of their own.
        /// </summary>
        public static bool loginIntoRTDorEQFlag = false;

        //streamer ID keys
        public static readonly string EQUITY_STREAMER_ID_KEY = "equityStreamerId";
        public static readonly string OPTIONS_STREAMER_ID_KEY = "optionsStreamerId";
        public static readonly string OPTIONREG_STREAMER_ID_KEY = "optionRegStreamerId";
        public static readonly string EQUITYREG_STREAMER_ID_KEY = "equityRegStreamerId";
        public static readonly string DELAYED_STREAMER_ID_KEY = "delayedStreamerId";



        //types of data
        public static readonly string SUBSCRIBE = "SUBSCRIBE";
        public static readonly string UNSUBSCRIBE = "UNSUBSCRIBE";
        public static readonly string DELAYED = "DELAYED";
        public static readonly string LAST_AND_DELAYED = "LAST_DELAYED";
        public static readonly string LAST_AND_REALTIME = "LAST_REALTIME";

        /// <summary>
        /// Starts true and, not being readonly, can be changed by other code.
        /// </summary>
        public static bool RTD_NEW_VERSION_AVAILABLE = true;

        //time ticker suffixes
        public static readonly string EQUITY_TIME_TICKER = ".TIME";
        public static readonly string OPTIONS_TIME_TICKER = ".TIME_OP";
        public static readonly string REGIONAL_TIME_TICKER = ".TIME_REQ1";


        //proxy ip key and port key
        public static readonly string PROXY_IP_KEY = "proxy_ip";
        /// <summary>
        /// Keys into RTDProperties; RtdFunctions reads and writes each setting under these names,
        /// base64-encoding the two passwords before storing them.
        /// </summary>
        public static readonly string PROXY_PORT_KEY = "proxy_port";
        public static readonly string USERNAME_KEY = "username";
        public static readonly string PASSWORD_KEY = "password";
        public static readonly string PROXY_ENABLED_KEY = "proxy_enabled";
        public static readonly string THROTTLE_VALUE_KEY = "throttleValue";
        public static readonly string LOGIN_ENABLED_KEY = "login_enabled";
        public static readonly string PROXY_LOGIN_ENABLED_KEY = "proxy_login_enabled";
        public static readonly string PROXY_USERNAME_KEY = "proxyUsername";
        public static readonly string PROXY_PASSWORD_KEY = "proxyPassword";

        /// <summary>
        /// Reformats an eight-character value by slicing characters 0-3, 4-5 and 6-7, then joining
        /// the middle pair, the last pair and the last two of the first four with slashes; for
        /// example 12345678 becomes 56/78/34. A value of any other length is returned unchanged.
        /// </summary>
        public static string formatDate(string val)
        {
            try
            {
                // A null value throws here; the catch logs it and returns null, so on failure the
                // caller gets back the value it passed in.
                if (val.Length == 8)
                {
                    string year = val.Substring(0, 4);
                    string month = val.Substring(4, 2);
                    string date = val.Substring(6, 2);
                    val = month + "/" + date + "/" + year.Substring(2, 2);
                }
            }
            catch (Exception)
            {
                Logger.Log("exception in format date, val is " + val);
                return val;
            }
            return val;
        }

        public static readonly string TIMEOUT_KEY = "timeout";
        public static readonly string API_TIMED_OUT = "API time out , tring again";
        /// <summary>
        /// Worded exactly like the messages .NET web requests report for HTTP 401 and 503 responses
        /// and for a failed connection; any comparison against them depends on that exact wording.
        /// </summary>
        public static readonly string SERVER_RESPONSE_UNAUTHORISED = "The remote server returned an error: (401) Unauthorized.";
        public static readonly string SESSION_EXPIRED_PLEASE_RELOGIN = "Session Expired. Please re-login.";
        public static readonly string UNABLE_TO_CONNECT_TO_SERVER = "Unable to connect to the remote server";
        public static readonly string SERVER_RESPONSE_UNAVAILABLE = "The remote server returned an error: (503) Server Unavailable.";
        public static readonly string UNABLE_TO_CONNECT_PLEASE_RELOGIN = "Unable to connect. Please relogin.";
    }
}
