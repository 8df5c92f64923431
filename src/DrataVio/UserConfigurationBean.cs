/*
 * Keeps one shared user configuration: a table mapping short streamer field codes to field names,
 * and the values returned by the server's session validation. init fills the table and then
 * validates the session. Validation reads settings from RTDProperties and a session id from
 * peltavel.xml under the user's application-data folder. It calls the validate URL through
 * NetworkController with the configured user name and Base64-decoded password, then parses the
 * JSON reply into prop. The result goes to Controller as connection status and to the login flag,
 * and message boxes report a missing URL, an empty reply, an available update or the need to log
 * in.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace DrataVio
{
    public class UserConfigurationBean
    {
        /// <summary>
        /// Static and rebuilt on each init; it is null until init runs, so lookups need init first.
        /// </summary>
        private static Dictionary<string, string> streamerKeyMap;
        private static UserConfigurationBean instance;
        /// <summary>
        /// Key-value pairs from the last parsed validate reply; null until one is parsed, so
        /// getValue needs that first.
        /// </summary>
        private Properties prop;
        private int userID = 0;

        /// <summary>
        /// Creates the single instance on the first call; the constructor is private, so this is
        /// the only way to get one.
        /// </summary>
        public static UserConfigurationBean getInstance()
        {
            if (instance == null)
                instance = new UserConfigurationBean();
            return instance;
        }
        /// <summary>
        /// Starts true; a missing URL or an empty reply leaves it unchanged.
        /// </summary>
        private bool isLogin = true;

        private UserConfigurationBean()
        {
        }

        public void init()
        {
            initializeStreamerKeyMap();
            handleUserSessionValidation();
        }

        /// <summary>
        /// Decodes Base64 to UTF-8 text, e.g. "YWJj" gives "abc". Null gives null, and malformed
        /// Base64 throws FormatException, which ends validation in its catch.
        /// </summary>
        public String base64Decode(String sData)
        {
            if (sData == null)
                return null;
            else
            {
                UTF8Encoding encoder = new UTF8Encoding();
                Decoder utf8Decode = encoder.GetDecoder();

                byte[] todecode_byte = Convert.FromBase64String(sData);
                int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
                char[] decoded_char = new char[charCount];
                utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
                String result = new String(decoded_char);
                return result;
            }
        }


        public void handleUserSessionValidation()
        {
            try
            {
                // Set to FALSE first, so any exception or failed branch leaves the connection
                // shown as down.
                Controller.updateConnectionStatus("FALSE");
                // A missing key yields 0 from Convert.ToInt32(null); non-numeric text throws and
                // skips the rest of validation.
                Constants.TIMEOUT = Convert.ToInt32(RTDProperties.getInstance().get(Constants.TIMEOUT_KEY));

                string isproxylogin = RTDProperties.getInstance().get(Constants.PROXY_LOGIN_ENABLED_KEY);
                // Only exact uppercase "TRUE" enables proxy login; otherwise the proxy credentials
                // keep their earlier values.
                if (isproxylogin != null && isproxylogin.Equals("TRUE"))
                {
                    Constants.isProxyLoginEnabled = true;
                    Constants.PROXY_USERNAME = RTDProperties.getInstance().get(Constants.PROXY_USERNAME_KEY);
                    Constants.PROXY_PASSWORD = base64Decode(RTDProperties.getInstance().get(Constants.PROXY_PASSWORD_KEY));
                }

                string login = RTDProperties.getInstance().get(Constants.LOGIN_ENABLED_KEY);
                Logger.Log("isLoginEnabled : " + login);

                String peltavel_xml = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                    + "\\Sun\\Java\\Deployment\\peltavel.xml";
                Properties peltavelProp = new Properties(peltavel_xml);

                // When SESSION_ID is missing, Constants.SESSION_ID keeps whatever it held before.
                if (peltavelProp.get("SESSION_ID") != null)
                {
                    Constants.SESSION_ID = peltavelProp.get("SESSION_ID");
                }

                string validateAPI = RTDProperties.getInstance().get("validateAPI");
                if (validateAPI != null)
                {
                    // Only exact "FALSE" sends RTD_LOGIN=FALSE; a missing or any other value sends
                    // TRUE.
                    if (login != null && login.Equals("FALSE"))
                    {
                        validateAPI = validateAPI + "?STREAMERTYPE=ALL&RTD_LOGIN=FALSE";
                    }
                    else
                    {
                        validateAPI = validateAPI + "?STREAMERTYPE=ALL&RTD_LOGIN=TRUE";
                    }

                    string isproxyenabled = RTDProperties.getInstance().get(Constants.PROXY_ENABLED_KEY);
                    Logger.Log("isProxyEnabled : " + isproxyenabled);

                    if (isproxyenabled != null && isproxyenabled.Equals("TRUE"))
                    {
                        Constants.isProxyEnabled = true;
                    }
                    else
                    {
                        Constants.isProxyEnabled = false;

                    }

                    NetworkController nwcontroller = new NetworkController();
                    String result = nwcontroller.executeValidateAPI(validateAPI, RTDProperties.getInstance().get(Constants.USERNAME_KEY)
                        , base64Decode(RTDProperties.getInstance().get(Constants.PASSWORD_KEY)));
                    Logger.Log("response is" + result);

                    if (result == null)
                    {
                        Logger.Log("Exception Reading Validate Response - Empty response");
                        MessageBox.Show("Server Issue: No Validate API response");
                    }
                    else
                    {
                        JavaScriptSerializer ser = new JavaScriptSerializer();

                        // The reply is read as a flat JSON object of string keys and values.
                        var json = ser.Deserialize<Dictionary<string, string>>(result);

                        Logger.Log("Validate API response count - " + json.Count().ToString());
                        prop = new Properties(json);

                        // A missing userID gives 0; a non-numeric one throws into the catch.
                        userID = Convert.ToInt32(prop.get("userID", "0"));

                        String status = prop.get("status");

                        // "1" is the only success status; any other or missing status marks the
                        // user as logged out.
                        if (status != null && status.Equals("1"))
                        {
                            String is_updated = prop.get(Constants.RTD_BUILD_UPDATE_KEY);
                            String rtdLink = prop.get(Constants.RTD_LINK_KEY);
                            Logger.Log("is_updated : " + is_updated + "   rtdLink : " + rtdLink);
                            // Only lowercase "true" shows the notice, and a missing flag none.
                            // ShowDialog blocks, so the status becomes TRUE only after the user
                            // closes it.
                            if (is_updated != null && is_updated.Equals("true"))
                            {
                                Constants.RTD_LINK = rtdLink;
                                UpdateAvailableForm notify = new UpdateAvailableForm();
                                notify.ShowDialog();
                            }

                            isLogin = true;
                            Controller.updateConnectionStatus("TRUE");
                        }
                        else
                        {
                            isLogin = false;
                            Controller.updateConnectionStatus("FALSE");
                            MessageBox.Show("Please Log-in into EQ+/RTD in order to start RTD server.");
                        }
                    }
                }
                else
                {
                    Logger.Log("Exception Cannot find Validate API - Missing URL");
                    MessageBox.Show("Installation Issue: Cannot find Validate API");

                }

            }
            catch (Exception ex)
            {
                // Failures are only logged, with no dialog, and the connection status stays FALSE.
                Logger.Log("Exception while validating session " + ex.Message + ex.StackTrace);
            }

        }

        private void initializeStreamerKeyMap()
        {

            // Recreated rather than cleared, so a second init doesn't hit Dictionary.Add's
            // duplicate-key exception. Keys are case-sensitive: "L" is LAST and "l" is DAY_LOW.
            streamerKeyMap = new Dictionary<string, string>();
            streamerKeyMap.Add("T", "TICKER");
            streamerKeyMap.Add("C", "CHANGE_PRICE");
            streamerKeyMap.Add("L", "LAST");
            streamerKeyMap.Add("v", "TRADE_SIZE");

            streamerKeyMap.Add("h", "DAY_HIGH");
            streamerKeyMap.Add("V", "VOLUME");
            streamerKeyMap.Add("a", "ASK_SIZE");
            streamerKeyMap.Add("O", "OPEN");
            streamerKeyMap.Add("l", "DAY_LOW");

            streamerKeyMap.Add("A", "ASK");
            streamerKeyMap.Add("B", "BID");
            streamerKeyMap.Add("b", "BID_SIZE");
            streamerKeyMap.Add("lp", "PREVIOUS_PRICE");
            streamerKeyMap.Add("t", "LTT");

            streamerKeyMap.Add("e", "ASK_EXCH");
            streamerKeyMap.Add("E", "BID_EXCH");
            streamerKeyMap.Add("W", "VWAP");
            streamerKeyMap.Add("P", "PERCENT_CHANGE");
            streamerKeyMap.Add("d", "TRADE_DATE");
            streamerKeyMap.Add("M", "TRADE_EXCH");
            streamerKeyMap.Add("ss", "SHO");

        }

        /// <summary>
        /// Returns null for a null, empty or unknown code; e.g. "lp" gives PREVIOUS_PRICE and "x"
        /// gives null.
        /// </summary>
        public String getStreamerMappedValue(String key)
        {
            if (key != null && key.Length > 0)
            {

                if (streamerKeyMap.ContainsKey(key))
                    return streamerKeyMap[key];
                else
                    return null;
            }
            return null;
        }

        public String getValue(String key)
        {
            return prop.get(key);
        }

        public int UserID
        {
            get { return userID; }
        }

        /// <summary>
        /// The setter reacts only to changes. Going from true to false prompts for log-in only
        /// once, since Constants.loginIntoRTDorEQFlag is set and not cleared here. Going from false
        /// to true confirms the login, and setting the same value shows nothing.
        /// </summary>
        public bool LoggedIn
        {
            set
            {

                if (isLogin && !value)
                {
                    if (!Constants.loginIntoRTDorEQFlag)
                    {
                        Constants.loginIntoRTDorEQFlag = true;
                        MessageBox.Show("Please Log-in into EQ+/RTD in order to start RTD server");
                    }
                }
                else if (value && !isLogin)
                    MessageBox.Show("RTD server Logged In Successfully");

                isLogin = value;
            }
            get { return isLogin; }
        }
    }
}
