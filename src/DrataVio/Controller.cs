/*
 * Serves live and snapshot market values to Excel cells as a COM real-time data server.
 * ConnectData turns each cell's symbol and field into a "FIELD@SYMBOL" key. It queues the key on a
 * fundamental queue when the field starts with "F.", and otherwise queues the symbol on a snapshot
 * queue. Worker threads drain those queues every 100 ms, send one batched request each, and push
 * [key, value] pairs onto the shared data queue, which the streamers also feed. The handleMessage
 * thread copies each value to every topic ID under that key and notifies Excel, which then
 * collects the pending values through RefreshData. DisconnectData undoes the bookkeeping and
 * unsubscribes mapped tickers that nothing uses any more.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using ExcelDna.Integration.Rtd;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DrataVio
{
    /// <summary>
    /// The COM attributes give Excel a fixed class identity, and the class implements the RTD
    /// callbacks ServerStart, ConnectData, RefreshData, DisconnectData, Heartbeat and
    /// ServerTerminate.
    /// </summary>
    [ComVisible(true)]
    [Guid("116E64DA-1042-4575-8572-D02EF790ADD4")]
    public class Controller : IRtdServer
    {
        /// <summary>
        /// Set in ServerStart and used by handleMessage for UpdateNotify; ServerTerminate sets it
        /// to null, after which UpdateNotify throws and handleMessage ignores the failure.
        /// </summary>
        private IRTDUpdateEvent m_callback;
        /// <summary>
        /// Static so that static updateConnectionStatus can reach it. Each item is a String[2] of
        /// {topicKey, value}. The streamers and both worker threads produce items, and
        /// handleMessage is the only consumer.
        /// </summary>
        private static Queue syncDataQueue;
        /// <summary>
        /// Holds plain symbols for SnapCallHandler, which may receive the same symbol more than
        /// once.
        /// </summary>
        private Queue syncSnapQueue;
        /// <summary>
        /// Holds "FIELD@SYMBOL" keys for FundamentalCallHandler.
        /// </summary>
        private Queue syncFundamentalQueue;
        private RtdStreamer equityStreamer;
        private RtdStreamer optionStreamer;
        private RtdStreamer equityRegStreamer;
        private RtdStreamer optionRegStreamer;
        private RtdStreamer delayedStreamer;
        private Thread snapCallThread;
        private Thread fundamentalThread;
        private Thread messageHandler;
        private Thread reconnectRequestThread;
        /// <summary>
        /// True while a SnapCallHandler thread is live; it is set and cleared only under snap_lock,
        /// so an enqueuer either sees a live worker that will drain its entry or starts a new one.
        /// </summary>
        private bool isSnapRunning;
        /// <summary>
        /// Same protocol as isSnapRunning, under fun_lock, for the fundamental worker.
        /// </summary>
        private bool isFundamentalRunning;
        /// <summary>
        /// Loop condition of handleMessage; set before that thread starts and cleared in
        /// ServerTerminate.
        /// </summary>
        private bool isMessageHandlerRunning;
        /// <summary>
        /// Monitor object on which MonitorReconnectRequest waits; it is public and static so other
        /// classes can pulse it.
        /// </summary>
        public static readonly Object _locker = new Object();
        private NetworkController networkController = new NetworkController();
        /// <summary>
        /// Guards lastOnlySymbols, which executeSnap adds to and DisconnectData removes from on
        /// different threads.
        /// </summary>
        private Object m_lock = new Object();
        private Object fun_lock = new Object();
        private Object snap_lock = new Object();
        /// <summary>
        /// Latest value waiting for Excel per topic ID; handleMessage writes it and RefreshData
        /// drains it.
        /// </summary>
        private ConcurrentDictionary<int, String> m_topicIDValues = new ConcurrentDictionary<int, String>();        
        private ConcurrentDictionary<int, String> m_topicIDToTopicKey = new ConcurrentDictionary<int, String>(); //topicID to topickey map
        /// <summary>
        /// Several cells with the same symbol and field share one key, so each key holds a set of
        /// IDs; every set is locked on its own when read or changed.
        /// </summary>
        private ConcurrentDictionary<String, HashSet<int>> m_topicKeyToTopicID = new ConcurrentDictionary<String, HashSet<int>>(); //topickey to topicIDs map
        /// <summary>
        /// Counts connected non-fundamental topics per symbol, e.g. LAST@AAPL and BID@AAPL give
        /// AAPL a count of 2; DisconnectData releases the symbol at 0.
        /// </summary>
        private ConcurrentDictionary<String, int> m_tickerToCount = new ConcurrentDictionary<String, int>(); //ticker to count map
        /// <summary>
        /// Filled from each snap answer, where the list always holds the single MAPPED_TICKER
        /// value.
        /// </summary>
        private ConcurrentDictionary<String, List<String>> originalToMappedTickerMap = new ConcurrentDictionary<String, List<String>>(); // original to mapped ticker map
        /// <summary>
        /// Maps a mapped ticker to the original and updated tickers that use it; DisconnectData
        /// unsubscribes the mapped ticker once its set empties.
        /// </summary>
        public static ConcurrentDictionary<String, HashSet<String>> m_MappedToUpdatedTicker = new ConcurrentDictionary<String, HashSet<String>>(); // mapped to updated ticker map
        /// <summary>
        /// Receives both ticker names of snap items whose DATA_QUALITY is last-and-delayed or
        /// last-and-realtime.
        /// </summary>
        private HashSet<String> lastOnlySymbols = new HashSet<String>();//set container for symbols which are subscribed for last only fields        
        /// <summary>
        /// Collects every field passed to ConnectData, fundamental or not, and is never pruned;
        /// reconnect re-requests each of them for every counted ticker.
        /// </summary>
        private HashSet<String> fundamentalFields = new HashSet<String>();
        /// <summary>
        /// The order of steps matters: the log path must be set before Logger.init checks it, and
        /// the queues must exist before the streamers, which receive syncDataQueue, and before
        /// handleMessage starts polling.
        /// </summary>
        public Controller()
        {           
            // The path ends in a file name after a backslash; Logger's directory check relies on
            // that backslash.
            Logger.LogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Sun\Java\Deployment\RTDLogFile.txt";
            Logger.init();
            Logger.Log("In RTD Constructor");
            UserConfigurationBean.getInstance().init();
            // Queue.Synchronized makes each Enqueue and Dequeue thread-safe; each queue has one
            // consumer, so a Count check followed by Dequeue does not race with another reader.
            syncDataQueue = Queue.Synchronized(new Queue());
            syncSnapQueue = Queue.Synchronized(new Queue());
            syncFundamentalQueue = Queue.Synchronized(new Queue());
            equityStreamer = new RtdStreamer(syncDataQueue);
            optionStreamer = new RtdStreamer(syncDataQueue);
            equityRegStreamer = new RtdStreamer(syncDataQueue);
            optionRegStreamer = new RtdStreamer(syncDataQueue);
            delayedStreamer = new RtdStreamer(syncDataQueue);
            isMessageHandlerRunning = true;
            // Starts polling syncDataQueue at once, before Excel calls ServerStart; until then
            // m_callback is null and notifications fail silently.
            messageHandler = new Thread(handleMessage);
            messageHandler.Start();
            // A new Controller signs in with the current settings, which meets any reconnect
            // requested before it existed.
            reconnectNeeded = false;
            // Runs for the server's lifetime and blocks on _locker until pulsed.
            reconnectRequestThread = new Thread(MonitorReconnectRequest);
            reconnectRequestThread.Start();
            /* To Ensure Initial Connection Status */
            HashSet<String> hashset = new HashSet<String>();
            // Each time ticker is mapped to a set holding only itself, so these entries exist
            // before any snap answer arrives.
            hashset.Add(Constants.EQUITY_TIME_TICKER);
            m_MappedToUpdatedTicker[Constants.EQUITY_TIME_TICKER] = hashset;
            hashset = new HashSet<String>();
            hashset.Add(Constants.OPTIONS_TIME_TICKER);
            m_MappedToUpdatedTicker[Constants.OPTIONS_TIME_TICKER] = hashset;
            hashset = new HashSet<String>();
            hashset.Add(Constants.REGIONAL_TIME_TICKER);
            m_MappedToUpdatedTicker[Constants.REGIONAL_TIME_TICKER] = hashset;
        }
        #region IRtdServer methods

        /// <summary>
        /// Excel calls this once with its callback. The streamers connect here only when the user
        /// is logged in, and 1 is returned even if setup throws, so Excel keeps the server.
        /// </summary>
        public int ServerStart(IRTDUpdateEvent CallbackObject)
        {
            try
            {
                m_callback = CallbackObject;
                InitializeStreamers();
            }
            catch(Exception e)
            {
                Logger.Log(e.Message + e.StackTrace);
            }
            return 1;
        }

        /// <summary>
        /// Excel passes exactly two strings: symbol, then field. The symbol is trimmed and
        /// upper-cased, while the field is only upper-cased. For example, (" aapl", "last") gives
        /// the key "LAST@AAPL". The return value is the cell's first display: "Queued", the symbol
        /// itself for UPDATED_TICKER, or an error text.
        /// </summary>
        public Object ConnectData(Int32 topicId, ref Array strings, ref Boolean newValues)
        {

            try
            {
                if (strings == null || strings.Length != 2)
                    return "Incorrect Parameters";
                //parsing the parameters
                String symbol = strings.GetValue(0).ToString().Trim().ToUpper();                
                String field = strings.GetValue(1).ToString().ToUpper();
                // A symbol of only spaces becomes empty after Trim and is rejected here.
                if (String.IsNullOrEmpty(symbol) || String.IsNullOrEmpty(field))
                    return "Invalid parameters";
                String topicKey = getTopicKey(symbol, field);
                // Recorded before the fundamental check, so non-fundamental fields are also
                // re-requested as field@ticker by reconnect.
                fundamentalFields.Add(field);

                // A reused topic ID simply points to its new key.
                m_topicIDToTopicKey[topicId] = topicKey;
                // The set is created and stored before the ID is added; the ID therefore joins the
                // same set that handleMessage reads, under the set's lock.
                HashSet<int> topicIDSet = null;
                if (m_topicKeyToTopicID.ContainsKey(topicKey))
                    topicIDSet = m_topicKeyToTopicID[topicKey];
                else
                    topicIDSet = new HashSet<int>();
                m_topicKeyToTopicID[topicKey] = topicIDSet;
                lock (topicIDSet)
                    topicIDSet.Add(topicId);

                // Fields with the "F." prefix go to the fundamental worker as a whole key, and all
                // other fields request a snapshot of the symbol.
                if (isFundamentalField(field))
                {
                    lock (fun_lock)
                    {
                        // The key is enqueued before the running flag is read, under the same lock
                        // the worker takes before it clears the flag on an empty queue, so no key
                        // is left without a worker.
                        syncFundamentalQueue.Enqueue(topicKey);
                        if (!isFundamentalRunning)
                        {
                            isFundamentalRunning = true;
                            fundamentalThread = new Thread(FundamentalCallHandler);
                            fundamentalThread.Start();
                        }                       
                    }
                }
                else
                {
                    // Counted once per topic, not per symbol, so the symbol stays subscribed until
                    // its last cell disconnects.
                    if (m_tickerToCount.ContainsKey(symbol))
                        m_tickerToCount[symbol] += 1;
                    else
                        m_tickerToCount[symbol] = 1;

                    lock (snap_lock)
                    {
                        // The symbol is queued for every connect; the worker removes duplicates
                        // within one batch.
                        syncSnapQueue.Enqueue(symbol);                       
                        if (!isSnapRunning)
                        {                            
                            isSnapRunning = true;
                            snapCallThread = new Thread(SnapCallHandler);
                            snapCallThread.Start();                           
                        }
                    }
                }
                
                // The cell shows the symbol it asked for until a snap answer supplies the updated
                // ticker.
                if (field == "UPDATED_TICKER")
                    return symbol;
            }
            catch(Exception e)
            {
                Logger.Log(e.Message + e.StackTrace);
                return "Error";
            }
            return "Queued";          
        }

        /// <summary>
        /// True only for fields that start with "F.". DisconnectData also passes a whole topic key,
        /// which works because a key starts with its field. A null argument ends in the catch and
        /// gives false.
        /// </summary>
        private bool isFundamentalField(String field)
        {
            try
            {
                if (field.StartsWith("F."))
                {
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Logger.Log(e.Message + e.StackTrace);
                return false;
            }
        }      

        /// <summary>
        /// Field first, then '@', then symbol. executeSnap, executeFundamental and reconnect build
        /// keys in this same format, and FundamentalCallHandler and DisconnectData split them at
        /// the first '@'.
        /// </summary>
        private String getTopicKey(String symbol, String field)
        {
            return field + "@" + symbol;
        }        

        /// <summary>
        /// Returns a 2 x N array, with topic IDs in row 0 and values in row 1, and sets topicCount
        /// to N. For example, pending {5:"12.5", 7:null, 9:"N/A"} gives IDs [5, 7, 9] and values
        /// [12.5, "", "N/A"].
        /// </summary>
        public Array RefreshData(ref Int32 topicCount)
        {
            Object[,] refreshedData = new Object[2, 0];
            try
            {
                // handleMessage may write meanwhile: a copy is returned, and each entry is
                // removed only while it still holds the value returned, so later writes stay for
                // the next call.
                KeyValuePair<int, String>[] entries = m_topicIDValues.ToArray();
                topicCount = entries.Length;
                refreshedData = new object[2, topicCount];
                int index = 0;
                foreach (KeyValuePair<int, String> entry in entries)
                {

                    refreshedData[0, index] = entry.Key;
                    object value = null;
                    try
                    {
                        // Try to convert value to double value supported in Excel; a missing
                        // value shows blank, not 0
                        value = entry.Value == null ? (object)"" : Convert.ToDouble(entry.Value);

                    }
                    catch (Exception)
                    {
                        // Assign value as string
                        value = entry.Value;
                    }
                    refreshedData[1, index++] = value;
                    ((ICollection<KeyValuePair<int, String>>)m_topicIDValues).Remove(entry);
                }
            }
            catch(Exception e)
            {
                Logger.Log(e.Message+ e.StackTrace);
                // On failure Excel gets an empty array; entries not yet removed stay pending for
                // the next call.
                return new Object[2, 0];
            }
            return refreshedData;
        }

        /// <summary>
        /// Reverses ConnectData for one topic ID and ignores IDs it does not know. The topic's key
        /// set keeps existing even when it becomes empty.
        /// </summary>
        public void DisconnectData(Int32 topicID)
        {
            try
            {
                string topicKey = null, value = null;
                int temp = 0;
                if(m_topicIDToTopicKey.TryGetValue(topicID,out topicKey))
                {    
                    m_topicIDToTopicKey.TryRemove(topicID,out value);
                    HashSet<int> topicIDSet = m_topicKeyToTopicID[topicKey];
                    lock (topicIDSet)
                        topicIDSet.Remove(topicID);
                    // Everything after the first '@', so "LAST@AAPL" gives "AAPL".
                    String ticker = topicKey.Substring(topicKey.IndexOf('@')+1);
                    // A key starts with its field; fundamental topics never entered
                    // m_tickerToCount, so they leave it alone.
                    if (!isFundamentalField(topicKey) && m_tickerToCount.ContainsKey(ticker))
                    {
                        // When the count drops to 0, the symbol is released. Example: AAPL with
                        // updated ticker AAPL and mapped ticker X gives X the set {AAPL}, which
                        // removing AAPL empties, so X is unsubscribed. If the updated ticker
                        // differs, it stays in the set and X is not unsubscribed.
                        m_tickerToCount[ticker] -= 1;
                        if (m_tickerToCount[ticker] == 0)
                        {
                            lock (m_lock)//to ensure that the symbol which is derestrcited is the symbol in lastOnly list
                            {
                                lastOnlySymbols.Remove(ticker);
                            }
                            m_tickerToCount.TryRemove(ticker, out temp);
                            // Only symbols that appeared in a snap answer have mapped tickers.
                            if (originalToMappedTickerMap.ContainsKey(ticker))
                            {
                                List<String> mappedTickers = originalToMappedTickerMap[ticker];
                                foreach (String mTicker in mappedTickers)
                                {
                                    HashSet<String> originalTickers = null;
                                    if(m_MappedToUpdatedTicker.TryGetValue(mTicker,out originalTickers))
                                    {
                                        if(originalTickers.Contains(ticker))
                                        {
                                            originalTickers.Remove(ticker);
                                            if(originalTickers.Count==0)
                                            {
                                                Logger.Log("going to call unsubscribe from Disconnect data");
                                                UnsubscribeTickers(mTicker);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }                
            }
            catch(Exception e)
            {
                Logger.Log(e.Message + e.StackTrace);
            }            
        }

        public Int32 Heartbeat()
        {
                // This method gets callen by Excel to check if the server should still be running.
                return 1; // Return 1 to keep the server alive
        }

        /// <summary>
        /// The order is: detach the callback, disconnect the streamers, empty the queues, stop the
        /// worker, handler and reconnect threads, drop the queues, clear all maps, and finally send
        /// one unsubscribe for "ALL_TICKERS".
        /// </summary>
        public void ServerTerminate()
        {
            m_callback.Disconnect();            
            m_callback = null;
            closeAllThreads();
            syncSnapQueue.Clear();
            syncFundamentalQueue.Clear();
            syncDataQueue.Clear();
            if (snapCallThread != null)
                snapCallThread.Abort();
            if (fundamentalThread != null)
                fundamentalThread.Abort();
            // The message handler and the reconnect monitor end with the server too.
            isMessageHandlerRunning = false;
            reconnectRequestThread.Abort();
            // handleMessage and the static updateConnectionStatus both test the data queue for
            // null, so once it is null they do nothing.
            syncSnapQueue = null;
            syncFundamentalQueue = null;
            syncDataQueue = null;
            m_topicIDValues.Clear();
            m_topicIDToTopicKey.Clear();
            m_topicKeyToTopicID.Clear();
            m_tickerToCount.Clear();
            originalToMappedTickerMap.Clear();
            lastOnlySymbols.Clear();
            Logger.Log("going to call unsubscribe from server terminate");
            UnsubscribeTickers("ALL_TICKERS");
        }        
        #endregion

        #region StreamingConnectionMethods
        /// <summary>
        /// Does nothing unless the user is logged in. Each of the five streamers gets its URL,
        /// ticker type and streamer ID from the user configuration, and all of them write into
        /// syncDataQueue. Both ServerStart and reconnect call this.
        /// </summary>
        private void InitializeStreamers()
        {
            UserConfigurationBean user = UserConfigurationBean.getInstance();
            if(user.LoggedIn)
            {
            equityStreamer.init(user.getValue(Constants.EQUITY_URL_KEY), Constants.TICKER_TYPE_EQUITY, user.getValue(Constants.EQUITY_STREAMER_ID_KEY));
            optionStreamer.init(user.getValue(Constants.OPTIONS_URL_KEY), Constants.TICKER_TYPE_OPTIONS, user.getValue(Constants.OPTIONS_STREAMER_ID_KEY));
            equityRegStreamer.init(user.getValue(Constants.EQUITY_MONTAGE_URL_KEY), Constants.TICKER_TYPE_EQUITY_MONTAGE, user.getValue(Constants.EQUITYREG_STREAMER_ID_KEY));
            optionRegStreamer.init(user.getValue(Constants.OPTIONS_MONTAGE_URL_KEY), Constants.TICKER_TYPE_OPTIONS_MONTAGE, user.getValue(Constants.OPTIONREG_STREAMER_ID_KEY));
            delayedStreamer.init(user.getValue(Constants.DELAYED_URL_KEY), Constants.TICKER_TYPE_DELAYED, user.getValue(Constants.DELAYED_STREAMER_ID_KEY));
            }            
        }

        #endregion
        #region Utility Methods
        /// <summary>
        /// Null gives null. Otherwise the Base64 text becomes bytes, which are decoded as UTF-8 by
        /// first counting the characters and then filling an array of that size. Input that is not
        /// Base64 throws from Convert.FromBase64String and is not caught here.
        /// </summary>
        public static string base64Decode(String sData)
        {
            if (sData == null)
                return null;
            System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
            System.Text.Decoder utf8Decode = encoder.GetDecoder();

            byte[] todecode_byte = Convert.FromBase64String(sData);
            int charCount = utf8Decode.GetCharCount(todecode_byte, 0,
                           todecode_byte.Length);
            char[] decoded_char = new char[charCount];
            utf8Decode.GetChars(todecode_byte, 0,
                           todecode_byte.Length, decoded_char, 0);
            String result = new String(decoded_char);
            
            return result;
        }

        /// <summary>
        /// Null gives null; the UTF-8 bytes of the text are Base64-encoded, and any failure is
        /// rethrown as a plain Exception with a prefixed message.
        /// </summary>
        public static string base64Encode(string data)
        {
            if (data == null)
                return null;
            try
            {
                byte[] encData_byte = System.Text.Encoding.UTF8.GetBytes(data);
                string encodedData = Convert.ToBase64String(encData_byte);
                return encodedData;
            }
            catch (Exception e)
            {
                throw new Exception("Error in base64Encode" + e.Message);
            }
        }

        /// <summary>
        /// Revalidates the session, restarts the streamers and queues a snapshot for every counted
        /// ticker plus every recorded field for each one. The handler threads are started under
        /// the locks that ConnectData takes.
        /// </summary>
        private void reconnect()
        {
            UserConfigurationBean userBean = UserConfigurationBean.getInstance();           
            // Runs before InitializeStreamers, which only connects when the user is logged in.
            userBean.handleUserSessionValidation();
            InitializeStreamers();
            // Example: counted tickers {AAPL, MSFT} and fields {LAST, F.PE} queue AAPL and MSFT
            // for snaps, and LAST@AAPL, F.PE@AAPL, LAST@MSFT and F.PE@MSFT for the fundamental
            // worker.
            foreach (String ticker in m_tickerToCount.Keys)
            {
                syncSnapQueue.Enqueue(ticker);
                if (fundamentalFields != null && fundamentalFields.Count > 0)
                {
                    foreach (String field in fundamentalFields)
                    {

                        syncFundamentalQueue.Enqueue(field + "@" + ticker);
                    }
                }
            }
            lock (snap_lock)
            {
                if (!isSnapRunning)
                {
                    isSnapRunning = true;
                    snapCallThread = new Thread(SnapCallHandler);
                    snapCallThread.Start();
                }
            }
            lock (fun_lock)
            {
                if (!isFundamentalRunning)
                {
                    isFundamentalRunning = true;
                    fundamentalThread = new Thread(FundamentalCallHandler);
                    fundamentalThread.Start();
                }
            }
        }
        #endregion

        /// <summary>
        /// The key "STATUS@CONNECT_STATUS" reaches only cells connected with symbol CONNECT_STATUS
        /// and field STATUS; the value is dropped while the data queue is null.
        /// </summary>
        public static void updateConnectionStatus(String status)
        {
            String []value = new String[2];
            value[0] = "STATUS@CONNECT_STATUS";
            value[1] = status;
            if(syncDataQueue!=null)
            syncDataQueue.Enqueue(value);
        }

        #region Thread_Methods

        /// <summary>
        /// Every 100 ms the worker drains the queue into a set, so a queue of AAPL, MSFT, AAPL
        /// sends "AAPL,MSFT" in one request (the order is not specified). It exits only after
        /// finding the queue empty under snap_lock, which ConnectData and reconnect also take
        /// before deciding to start a new worker.
        /// </summary>
        private void SnapCallHandler()
        {
            try
            {
                while (isSnapRunning)
                {
                    HashSet<String> tickers = new HashSet<String>();
                    System.Threading.Thread.Sleep(100);
                    while (syncSnapQueue.Count > 0)
                    {
                        String ticker = (String)syncSnapQueue.Dequeue();                       
                        tickers.Add(ticker);
                    }
                    if (tickers.Count > 0)
                    {
                        String combinedTickers = string.Join(",", tickers);
                        // A failed answer loses its own batch only; the handler goes on, or
                        // isSnapRunning would stay true with no handler left.
                        try
                        {
                            executeSnap(combinedTickers);
                        }
                        catch (Exception e)
                        {
                            Logger.Log(e.Message + e.StackTrace);
                        }
                    }
                    lock (snap_lock)
                    {
                        if (syncSnapQueue.Count <= 0)
                            isSnapRunning = false;
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Log(e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// Sends the comma-joined tickers as the request body and parses the JSON answer. The
        /// answer must hold "status", the update key and a "data" array of objects with string
        /// fields. Each object yields [key, value] pairs on the data queue. A missing top-level key
        /// or wrong type throws to SnapCallHandler.
        /// </summary>
        private void executeSnap(String tickers)
        {
            String urlAPI = UserConfigurationBean.getInstance().getValue(Constants.SNAP_URL_KEY);
            if (urlAPI != null)
            {
                String response = networkController.executeAPIWithBody(urlAPI, tickers);
                if (response != null)
                {
                   
                    // Any non-null answer marks the connection as up, even one whose status is not
                    // OK.
                    updateConnectionStatus("TRUE");
                    JavaScriptSerializer jsonParser = new JavaScriptSerializer();
                    Dictionary<String, Object> jsonData = jsonParser.Deserialize<Dictionary<String, Object>>(response);
                    String status = (String)jsonData["status"];
                    Logger.Log("Staus is "+status);
                    if (!status.Equals("OK"))
                    {
                        // MessageBox.Show is modal, so this worker thread waits until the user
                        // closes the box, and queued snaps wait with it.
                        MessageBox.Show(status);

                    }
                    String is_updated = (String)jsonData[Constants.RTD_BUILD_UPDATE_KEY];
                    Logger.Log("is_updated in snap : " + is_updated);
                    if (is_updated.Equals("true"))
                    {
                        // The flag is cleared before the dialog opens, so at most one update
                        // dialog appears, even with both worker threads answering.
                        if (Constants.RTD_NEW_VERSION_AVAILABLE)
                        {
                            Constants.RTD_NEW_VERSION_AVAILABLE = false;
                            Constants.RTD_LINK = (String)jsonData[Constants.RTD_LINK_KEY];
                            UpdateAvailableForm updateForm = new UpdateAvailableForm();
                            updateForm.ShowDialog();                           
                        }
                    }
                    ArrayList data = (ArrayList)jsonData["data"];
                    foreach (Dictionary<String, Object> eachData in data)
                    {
                        // Each item has its own try, so a missing or non-string field skips that
                        // item and every pair after the failing one, but not the other items.
                        try{
                        String ticker = (String)eachData["TICKER"];
                        String updatedTicker = (String)eachData["UPDATED_TICKER"];
                        List<String> mappedTicker = new List<String>();
                        mappedTicker.Add((String)eachData["MAPPED_TICKER"]);
                        // Replaces the ticker's list. The mapped ticker's set gains both the
                        // updated and the original name, which DisconnectData later removes one by
                        // one.
                        originalToMappedTickerMap[ticker] = mappedTicker;
                        foreach (String mTicker in mappedTicker)
                        {
                            HashSet<String> originalTickers = null;
                            if (!m_MappedToUpdatedTicker.TryGetValue(mTicker, out originalTickers))
                                originalTickers = new HashSet<String>();
                            originalTickers.Add(updatedTicker);
                            originalTickers.Add(ticker);
                            m_MappedToUpdatedTicker[mTicker] = originalTickers;
                        }

                        String[] param = new String[2];
                        // Only this pair is keyed by the original ticker; the remaining pairs use
                        // the updated ticker, so they reach cells subscribed under that name.
                        param[0] = "UPDATED_TICKER@" + ticker; param[1] = updatedTicker;
                        syncDataQueue.Enqueue(param);
                       
                        param = new String[2]; 
                        param[0] = "LAST@" + updatedTicker; param[1] = (String)eachData["LAST"];
                        syncDataQueue.Enqueue(param);
                       
                        param = new String[2]; 
                        param[0] = "CHANGE_PRICE@" + updatedTicker; param[1] = (String)eachData["CHANGE_PRICE"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "TRADE_SIZE@" + updatedTicker; param[1] = (String)eachData["TRADE_SIZE"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "DAY_HIGH@" + updatedTicker; param[1] = (String)eachData["DAY_HIGH"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "VOLUME@" + updatedTicker; param[1] = (String)eachData["VOLUME"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "OPEN@" + updatedTicker; param[1] = (String)eachData["OPEN"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "DAY_LOW@" + updatedTicker; param[1] = (String)eachData["DAY_LOW"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "PREVIOUS_PRICE@" + updatedTicker; param[1] = (String)eachData["PREVIOUS_PRICE"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "ASK@" + updatedTicker; param[1] = (String)eachData["ASK"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "BID_SIZE@" + updatedTicker; param[1] = (String)eachData["BID_SIZE"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "BID@" + updatedTicker; param[1] = (String)eachData["BID"];
                        syncDataQueue.Enqueue(param);
												
                        param = new String[2]; 
                        param[0] = "ASK_SIZE@" + updatedTicker; param[1] = (String)eachData["ASK_SIZE"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        // The LTT key carries the answer's LAST_TRADE_TIME value.
                        param[0] = "LTT@" + updatedTicker; param[1] = (String)eachData["LAST_TRADE_TIME"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "ASK_EXCH@" + updatedTicker; param[1] = (String)eachData["ASK_EXCH"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "BID_EXCH@" + updatedTicker; param[1] = (String)eachData["BID_EXCH"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "VWAP@" + updatedTicker; param[1] = (String)eachData["VWAP"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "PERCENT_CHANGE@" + updatedTicker;
                        // A missing PERCENT_CHANGE leaves the value null, and the pair is still
                        // queued; RefreshData then shows the cell blank.
                        try
                        {
                            param[1] = (String)eachData["PERCENT_CHANGE"];
                        }
                        catch (Exception pe)
                        {
                            Logger.Log(pe.StackTrace + "  : " + pe.Message + "  :  " + updatedTicker);
                        }
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "TRADE_DATE@" + updatedTicker;
                        String date = (String)eachData["TRADE_DATE"];
                        param[1] = Constants.formatDate(date);
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "TRADE_EXCH@" + updatedTicker; param[1] = (String)eachData["TRADE_EXCH"];
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "DATA_QUALITY@" + updatedTicker;
                        string dataQuality = (String)eachData["DATA_QUALITY"];
                        param[1] = dataQuality;
                        syncDataQueue.Enqueue(param);

                        param = new String[2]; 
                        param[0] = "SHO@" + updatedTicker;
                        param[1] = (String)eachData["SHO"];
                        syncDataQueue.Enqueue(param);

                        // Both names are recorded under m_lock, matching the removal in
                        // DisconnectData.
                        if (Constants.LAST_AND_DELAYED.Equals(dataQuality) || Constants.LAST_AND_REALTIME.Equals(dataQuality))
                        {
                            lock (m_lock)
                            {
                                lastOnlySymbols.Add(updatedTicker);
                                lastOnlySymbols.Add(ticker);
                            }
                        }
                    }
                        catch(Exception e){
                            Logger.Log("Exception while parsing snap "+e.Message + e.StackTrace);
                        }
                    }

                }
                else
                    Logger.Log("Snap response is null for " + urlAPI);
            }
            else
                Logger.Log("Snap URL is null");
        }

        /// <summary>
        /// Every 100 ms the worker groups queued keys by ticker into comma-joined field lists and
        /// sends them as one JSON object. For example, F.PE@AAPL, F.EPS@AAPL and F.PE@MSFT become
        /// {"AAPL":"F.PE,F.EPS","MSFT":"F.PE"}. Repeated keys are not merged, so F.PE twice gives
        /// "F.PE,F.PE".
        /// </summary>
        private void FundamentalCallHandler()
        {
            try
            {
                while (isFundamentalRunning)
                {
                    System.Threading.Thread.Sleep(100);
                    Dictionary<string, string> tickerFieldMap = new Dictionary<string, string>();
                    while (syncFundamentalQueue.Count > 0)
                    {                        
                        String fieldTicker = (String)syncFundamentalQueue.Dequeue();
                        // Splits at the first '@', which sits between field and ticker in every
                        // key built by getTopicKey and reconnect.
                        int index=fieldTicker.IndexOf("@");
                        String field = fieldTicker.Substring(0,index);
                        String ticker = fieldTicker.Substring(index+1);
                        if (tickerFieldMap.ContainsKey(ticker))
                        {
                            String tempField = tickerFieldMap[ticker];
                            tickerFieldMap[ticker] = tempField + "," + field;
                        }
                        else
                            tickerFieldMap.Add(ticker, field);
                    }
                    JavaScriptSerializer jsonParser = new JavaScriptSerializer();
                    String tickerMap = jsonParser.Serialize(tickerFieldMap);
                    // Called even when the batch is empty, in which case "{}" is sent. A failed
                    // answer loses its own batch only; the handler goes on.
                    try
                    {
                        executeFundamental(tickerMap);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(e.Message + e.StackTrace);
                    }
                    // Same exit handshake as SnapCallHandler, under fun_lock.
                    lock (fun_lock)
                    {
                        if (syncFundamentalQueue.Count <= 0)
                            isFundamentalRunning = false;
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Log(e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// An empty or null URL or answer is only logged. The answer's "data" must be an object of
        /// tickers, each an object of field to string value. For example, {"AAPL":{"F.PE":"28.1"}}
        /// queues ["F.PE@AAPL", "28.1"]. A value that is not a string throws, and the remaining
        /// pairs of that answer are lost.
        /// </summary>
        private void executeFundamental(String tickerMap)
        {
           
                String urlAPI = UserConfigurationBean.getInstance().getValue(Constants.FUNDAMENTAL_URL_KEY);
                if (urlAPI != null && urlAPI != String.Empty)
                {
                    String response = networkController.executeAPIWithBody(urlAPI, tickerMap);
                    if (response != null && response != String.Empty)
                    {
                        JavaScriptSerializer jsonParser = new JavaScriptSerializer();
                        Dictionary<String, Object> jsonData = jsonParser.Deserialize<Dictionary<String, Object>>(response);
                        String is_updated = (String)jsonData[Constants.RTD_BUILD_UPDATE_KEY];
                        Logger.Log("is_updated in fundamental : " + is_updated);
                        if (is_updated.Equals("true"))
                        {
                            if (Constants.RTD_NEW_VERSION_AVAILABLE)
                            {
                                Constants.RTD_NEW_VERSION_AVAILABLE = false;
                                Constants.RTD_LINK = (String)jsonData[Constants.RTD_LINK_KEY];
                                UpdateAvailableForm updateForm = new UpdateAvailableForm();
                                updateForm.ShowDialog();
                            }
                        }
                        Object data = jsonData["data"];

                        Dictionary<String, Object> tickerDict = (Dictionary<String, Object>)data;
                        foreach (String ticker in tickerDict.Keys)
                        {
                            Dictionary<String, Object> fieldDict = (Dictionary<String, Object>)tickerDict[ticker];
                            foreach (String field in fieldDict.Keys)
                            {
                                String[] param = new String[2];
                                param[0] = field + "@" + ticker;
                                param[1] = (String)fieldDict[field];
                                syncDataQueue.Enqueue(param);
                            }

                        }
                    }
                    else
                        Logger.Log("Fundamental response is empty for " + urlAPI);
                }
                else
                    Logger.Log("Fundamental URl is null");
        }

        /// <summary>
        /// Receives either one mapped ticker from DisconnectData or "ALL_TICKERS" from
        /// ServerTerminate, and sends it as the TICKERS query parameter.
        /// </summary>
        private void UnsubscribeTickers(String tickers)
        {
                String urlAPI = UserConfigurationBean.getInstance().getValue(Constants.UNSUBSCRIBE_URL_KEY);
                if (String.IsNullOrEmpty(urlAPI))
                {
                    Logger.Log("Unsubscribe URL is empty");
                }
                else
                {
                    // The ticker list is escaped, so a space, '&' or '#' in a ticker stays in it.
                    urlAPI = urlAPI + "?TICKERS=" + Uri.EscapeDataString(tickers);
                    networkController.executeAPI(urlAPI);
                }
        }

        #endregion

        /// <summary>
        /// Disconnects the five streamers in a fixed order and swallows any exception, so the
        /// caller always continues.
        /// </summary>
        private void closeAllThreads()
        {
            try
            {
                equityStreamer.disconnect();
                optionStreamer.disconnect();
                equityRegStreamer.disconnect();
                optionRegStreamer.disconnect();
                delayedStreamer.disconnect();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Polls without sleeping until isMessageHandlerRunning is false, handling one item per
        /// pass. Items that are null or shorter than two entries, and keys without any subscribed
        /// topic, are dropped. Example: "101.5" for LAST@AAPL with IDs {3, 8} sets both IDs to
        /// "101.5". A newer value overwrites one not yet read by RefreshData, so Excel sees only
        /// the latest.
        /// </summary>
        private void handleMessage()
        {
            while (isMessageHandlerRunning)
            {
                try
                {

                    if (syncDataQueue != null)
                    {
                        if (syncDataQueue.Count > 0)
                        {                            
                            String[] param = (String[])syncDataQueue.Dequeue();                            
                            if (param == null || param.Length < 2)
                            {
                                continue;
                            }
                            String topicKey = param[0];
                            String value = param[1];
                            if (m_topicKeyToTopicID.ContainsKey(topicKey))
                            {
                                HashSet<int> topicIDSet = m_topicKeyToTopicID[topicKey];
                                // Locked against ConnectData and DisconnectData changing the same
                                // set while it is enumerated.
                                lock (topicIDSet)
                                    foreach (int topicID in topicIDSet)
                                        m_topicIDValues[topicID] = value;
                                try
                                {
                                    // Excel answers UpdateNotify by calling RefreshData later;
                                    // failures, such as the null callback after ServerTerminate,
                                    // are ignored.
                                    m_callback.UpdateNotify();
                                }
                                catch (Exception) { }
                            }                            
                        }
                        
                    }
                }
                catch(Exception e)
                {
                    Logger.Log(e.Message + e.StackTrace);                   
                }
            }
        }

        /// <summary>
        /// Monitor.Wait releases _locker and blocks until another thread pulses it. Each wake-up
        /// stops the streamers, spins until every one reports it is not running, resets the three
        /// status flags, reconnects and clears reconnectNeeded. The outer loop keeps the thread
        /// alive until ServerTerminate aborts it.
        /// </summary>
        private void MonitorReconnectRequest()
        {
            while(true)
            {
            Logger.Log("MonitorReconnectRequest");
            lock (_locker)
            {
                while (!reconnectNeeded)
                {
                    Monitor.Wait(_locker);
                    Logger.Log("Reconnecting");
                    closeAllThreads();
                    try
                    {
                        // Each loop spins without sleeping until that streamer's IsRunning turns
                        // false.
                        while (equityStreamer.IsRunning) { }
                        while (optionStreamer.IsRunning) { }
                        while (equityRegStreamer.IsRunning) { }
                        while (optionRegStreamer.IsRunning) { }
                        while (delayedStreamer.IsRunning) { }
                    }
                    catch(Exception e)
                    {
                        Logger.Log(e.StackTrace + "  :  " + e.Message);
                    }
                    Constants.sessionExpiredFlag = false;
                    Constants.unableToConnectFlag = false;
                    Constants.loginIntoRTDorEQFlag = false;
                    reconnect();
                    reconnectNeeded = false;
                    Logger.Log("Reconnected");
                }
            }
            }

        }

        /// <summary>
        /// Public and static so other classes can set it; it is the wait condition in
        /// MonitorReconnectRequest, and the constructor and each completed reconnect reset it to
        /// false.
        /// </summary>
        public static bool reconnectNeeded = false;

        /// <summary>
        /// Passes the last update time of each streamer that exists and is running to
        /// compareLastUpdateTimes.
        /// </summary>
        private void monitorAllStreamers()
        {

            if (equityStreamer != null)
            {
                if (equityStreamer.IsRunning)
                {
                    compareLastUpdateTimes(equityStreamer.LastUpdateTime);
                }
            }
            if (optionStreamer != null)
            {
                if (optionStreamer.IsRunning)
                {
                    compareLastUpdateTimes(optionStreamer.LastUpdateTime);
                }
            }
            if (delayedStreamer != null)
            {
                if (delayedStreamer.IsRunning)
                {
                    compareLastUpdateTimes(delayedStreamer.LastUpdateTime);
                }
            }
            if (equityRegStreamer != null)
            {
                if (equityRegStreamer.IsRunning)
                {
                    compareLastUpdateTimes(equityRegStreamer.LastUpdateTime);
                }
            }
            if (optionRegStreamer != null)
            {
                if (optionRegStreamer.IsRunning)
                {
                    compareLastUpdateTimes(optionRegStreamer.LastUpdateTime);
                }
            }
        }

        /// <summary>
        /// Subtracts the streamer's time from the current DateTime.ToFileTime value and only logs
        /// when the difference exceeds 30000; it takes no other action.
        /// </summary>
        private void compareLastUpdateTimes(long lastUpdateTime)
        {
            long currTimeInMill = DateTime.Now.ToFileTime();
            long diff = currTimeInMill - lastUpdateTime;
            if (diff > 30000L)
            {
                Logger.Log("Last Update Time greateer than 30 sec ");
            }
        }
    }   
}
