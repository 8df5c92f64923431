/*
 * Drives the RTD add-in end to end through a single Controller and sheet held by RtdFixture, one
 * test per job, so that each test may rely on the topics, settings and connection left by the ones
 * before it. Topics are opened through the Topic helper, which records each id under
 * "FIELD@SYMBOL" in the fixture so that later tests reach the same cell, as A06 does with LAST@IBM
 * from A03. Tests that point a setting at a throwaway local listener from RtdFixture.Serve put the
 * real value back afterwards, because the next test runs against the same add-in. Z99 sorts last
 * because it shuts the Controller down.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using DrataVio.Streams;
using ExcelDna.Integration;
using Xunit;

namespace DrataVio.Tests
{
    /// <summary>
    /// The jobs of ../shared/JOBS.md and the rules they rest on, through one Controller shared by
    /// the whole run, in the order of the names.
    /// </summary>
    [TestCaseOrderer("DrataVio.Tests.ByName", "DrataVio.Tests")]
    public class JobTests : IClassFixture<RtdFixture>
    {
        /// <summary>
        /// One fixture instance serves every test in the class, so its Controller, sheet cells,
        /// topic map and request log carry over between tests.
        /// </summary>
        private readonly RtdFixture rtd;

        public JobTests(RtdFixture fixture)
        {
            rtd = fixture;
        }

        /// <summary>
        /// Opens a topic for symbol and field and checks the value the sheet gets at once, which is
        /// "Queued" unless first is given. It records the id under "FIELD@SYMBOL" exactly as
        /// spelled, so "last@ibm" and "LAST@IBM" are separate keys.
        /// </summary>
        private int Topic(string symbol, string field, object first = null)
        {
            object value;
            int topic = rtd.Sheet.Add(symbol, field, out value);
            Assert.Equal(first ?? "Queued", value);
            rtd.Topics[field + "@" + symbol] = topic;
            return topic;
        }

        /// <summary>
        /// The Controller's heartbeat answers 1 while it runs.
        /// </summary>
        [Fact]
        public void A01_HeartbeatKeepsTheServerAlive()
        {
            Assert.Equal(1, rtd.Controller.Heartbeat());
        }

        /// <summary>
        /// A symbol-only array and a null array both get "Incorrect Parameters", while a
        /// two-element array whose symbol is blank gets the differently worded "Invalid
        /// parameters"; the topic ids 900 to 902 are used only here.
        /// </summary>
        [Fact]
        public void A02_ConnectDataChecksItsParameters()
        {
            bool newValues = true;
            Array one = new[] { "IBM" }, none = null, blank = new[] { " ", "LAST" };
            Assert.Equal("Incorrect Parameters", rtd.Controller.ConnectData(900, ref one, ref newValues));
            Assert.Equal("Incorrect Parameters", rtd.Controller.ConnectData(901, ref none, ref newValues));
            Assert.Equal("Invalid parameters", rtd.Controller.ConnectData(902, ref blank, ref newValues));
        }

        /// <summary>
        /// The lowercase topic receives the same value as IBM LAST, so symbol and field match
        /// without regard to case. UPDATED_TICKER first shows the symbol itself rather than
        /// "Queued", then turns into the ticker from the snapshot.
        /// </summary>
        [Fact]
        public void A03_SnapshotFillsEveryCellOfAFieldAndTheUpdatedTicker()
        {
            int last = Topic("IBM", "LAST"), again = Topic("ibm", "last"), renamed = Topic("FB", "UPDATED_TICKER", "FB");
            rtd.Sheet.WaitFor(last, 101.25);
            rtd.Sheet.WaitFor(again, 101.25);
            rtd.Sheet.WaitFor(renamed, "META");
        }

        /// <summary>
        /// The first AAPL BID topic sends its snapshot request to a listener that only counts hits.
        /// Once the URL is set back, a second BID topic still gets its price from the fixture
        /// server.
        /// </summary>
        [Fact]
        public void A03b_SnapshotThatFailsLeavesLaterSnapshotsWorking()
        {
            Properties answer = RtdFixture.SignInAnswer();
            string snap = answer.get("snapDataURL"), url;
            int hits = 0;
            // The answer lacks the update flag.
            using (RtdFixture.Serve(context => { Interlocked.Increment(ref hits); return "{\"status\":\"OK\",\"data\":[]}"; }, out url))
            {
                // Changing the shared sign-in answer redirects the add-in's next snapshot request,
                // which is why the original URL is put back before the second topic.
                answer.set("snapDataURL", url);
                Topic("AAPL", "BID");
                Wait.Until(() => hits == 1, "the snapshot request");
                answer.set("snapDataURL", snap);
                rtd.Sheet.WaitFor(Topic("AAPL", "BID"), 229.45);
            }
        }

        [Fact]
        public void A04_FundamentalFieldIsFetched()
        {
            rtd.Sheet.WaitFor(Topic("IBM", "F.PE"), 21.4);
        }

        /// <summary>
        /// The first fundamental reply has no data for the ticker, and later ones carry a null
        /// F.DIV, which must reach the cell as an empty string. The finally restores the URL even
        /// if a wait fails.
        /// </summary>
        [Fact]
        public void A04b_FundamentalAnswerThatFailsLeavesLaterOnesWorkingAndANullBlank()
        {
            Properties answer = RtdFixture.SignInAnswer();
            string fundamental = answer.get("fundamentalDataURL"), url;
            int hits = 0;
            // Only the first request gets the empty data object; every later one gets the null
            // F.DIV answer.
            using (RtdFixture.Serve(context => Interlocked.Increment(ref hits) == 1 ? "{\"data\":{}}"
                : "{\"is_updated\":\"false\",\"data\":{\"AAPL\":{\"F.DIV\":null}}}", out url))
            {
                answer.set("fundamentalDataURL", url);
                try
                {
                    Topic("AAPL", "F.PE");
                    Wait.Until(() => hits == 1, "the fundamental request");
                    rtd.Sheet.WaitFor(Topic("AAPL", "F.DIV"), "");
                }
                finally
                {
                    answer.set("fundamentalDataURL", fundamental);
                }
            }
        }

        /// <summary>
        /// The CONNECT_STATUS STATUS topic reaches the text "TRUE" after the fixture's sign-in.
        /// </summary>
        [Fact]
        public void A05_ConnectionStatusTurnsTrue()
        {
            rtd.Sheet.WaitFor(Topic("CONNECT_STATUS", "STATUS"), "TRUE");
        }

        /// <summary>
        /// The LTT cell first shows the snapshot time. A streamed quote with t=101500 then turns
        /// into "10:15:00", the six digits read as hours, minutes and seconds, and the same quote
        /// updates LAST@IBM, which was opened in A03.
        /// </summary>
        [Fact]
        public void A06_QuoteChangeStreamsToTheCellsWithItsTimeFormatted()
        {
            int time = Topic("IBM", "LTT");
            rtd.Sheet.WaitFor(time, "15:30:12");
            // The quote is posted only after the streams are up, so the change arrives through
            // them.
            rtd.WaitForStreams();
            rtd.Post("/quote?T=IBM&L=111.5&t=101500");
            rtd.Sheet.WaitFor(rtd.Topics["LAST@IBM"], 111.5);
            rtd.Sheet.WaitFor(time, "10:15:00");
        }

        /// <summary>
        /// After the server drops all streams, at least five new resubscribe requests show that the
        /// add-in reconnected, and a later quote still reaches LAST@IBM.
        /// </summary>
        [Fact]
        public void A06b_LostStreamsReconnectAndResubscribe()
        {
            int before = rtd.Requests().Count;
            rtd.Server.DropStreams();
            // Skip(before) leaves out resubscribes logged by earlier tests.
            Wait.Until(() => rtd.Requests().Skip(before).Count(r => r.StartsWith("/resubscribe")) >= 5, "the streams to reconnect");
            rtd.Post("/quote?T=IBM&L=112.5");
            rtd.Sheet.WaitFor(rtd.Topics["LAST@IBM"], 112.5);

            // A stream the decoder rejects ("???" is code 0x3f3) is replaced by the server's own, which is read on.
            string url;
            // The streamer writes parsed messages into this synchronized queue, which the wait
            // reads as string arrays whose first element is the "FIELD@TICKER" key.
            Queue queue = Queue.Synchronized(new Queue());
            RtdStreamer streamer = new RtdStreamer(queue);
            using (RtdFixture.Serve(context => "???", out url))
            {
                streamer.init(url, "EQUITY", "rejected");
                Wait.Until(() => queue.ToArray().Cast<string[]>().Any(m => m[0] == "LTT@.TIME"), "the time ticker from the new stream");
            }
            // disconnect runs after the listener is closed and stops the streamer built only for
            // this check.
            streamer.disconnect();
        }

        /// <summary>
        /// A server reporting a higher version makes the add-in show a notice naming the download
        /// link, and the MSFT LAST topic still gets its value. The finally puts the server version
        /// back to the add-in's own. LAST@MSFT stays open for A08b.
        /// </summary>
        [Fact]
        public void A07_NewerBuildOpensTheUpdateNoticeWithItsLink()
        {
            using (Dialogs dialogs = new Dialogs())
            {
                rtd.Server.Version = "99.0";
                try
                {
                    int last = Topic("MSFT", "LAST");
                    dialogs.WaitFor("http://localhost/DrataVio.zip");
                    rtd.Sheet.WaitFor(last, 412.8);
                }
                finally
                {
                    rtd.Server.Version = RtdFunctions.GetRTDVersion();
                }
            }
        }

        /// <summary>
        /// IBM_C150 has only this ASK topic, so disconnecting it sends an unsubscribe for that
        /// ticker.
        /// </summary>
        [Fact]
        public void A08_LastTopicOfATickerUnsubscribesIt()
        {
            int ask = Topic("IBM_C150", "ASK");
            rtd.Sheet.WaitFor(ask, 3.15);
            rtd.Controller.DisconnectData(ask);
            Wait.Until(() => rtd.Requests().Contains("/unsubscribe?TICKERS=IBM_C150"), "the unsubscribe request");
        }

        /// <summary>
        /// Closing the F.PE topic of MSFT while LAST@MSFT from A07 stays open sends no unsubscribe,
        /// and LAST keeps streaming.
        /// </summary>
        [Fact]
        public void A08b_FundamentalTopicLeavesItsTickerSubscribed()
        {
            int last = rtd.Topics["LAST@MSFT"], pe = Topic("MSFT", "F.PE");
            rtd.Sheet.WaitFor(pe, 35.2);
            rtd.Controller.DisconnectData(pe);
            // This runs right after DisconnectData, so it only asserts that no unsubscribe has
            // been logged by then.
            Assert.DoesNotContain("/unsubscribe?TICKERS=MSFT", rtd.Requests());
            rtd.Post("/quote?T=MSFT&L=415.5");
            rtd.Sheet.WaitFor(last, 415.5);
        }

        /// <summary>
        /// The log file in the deployment directory holds the constructor's entry from the
        /// fixture's start-up.
        /// </summary>
        [Fact]
        public void A09_LoggingWritesTheLogFile()
        {
            Assert.Contains("In RTD Constructor", File.ReadAllText(Path.Combine(rtd.DeploymentDir, "RTDLogFile.txt")));
        }

        /// <summary>
        /// Logger.init reads LoggingEnabled again on each call. With "true" nothing is written;
        /// only "1" turns logging on.
        /// </summary>
        [Fact]
        public void A10_LoggerWritesOnlyWhenEnabledWithOne()
        {
            string log = Path.Combine(rtd.DeploymentDir, "RTDLogFile.txt");
            rtd.SetConf("LoggingEnabled", "true");
            Logger.init();
            Logger.Log("not written");
            // A09 found text in this same file, so the empty result also expects Logger.init to
            // begin the file afresh.
            Assert.Equal("", File.ReadAllText(log));
            rtd.SetConf("LoggingEnabled", "1");
            Logger.init();
            Logger.Log("written");
            Assert.Contains("written", File.ReadAllText(log));
        }

        /// <summary>
        /// A refused sign-in shows its message, ends the reconnect, stays logged out and leaves the
        /// session file untouched. A good sign-in then logs in and rewrites that file with a new
        /// SESSION_ID, and each getter returns the value handed to SetProxy.
        /// </summary>
        [Fact]
        public void A11_SettingsAreStoredAndARefusedSignInShowsItsMessage()
        {
            string peltavel = Path.Combine(rtd.DeploymentDir, "peltavel.xml");
            string session = File.ReadAllText(peltavel);
            using (Dialogs dialogs = new Dialogs())
            {
                // The getter check below shows the argument order: the proxy, login and
                // proxy-login switches, proxy address and port, user name and password, then the
                // proxy password and the proxy user name.
                RtdFunctions.SetProxy("FALSE", "TRUE", "FALSE", "", "", "demo", "wrong", "", "");
                dialogs.WaitFor("Please Log-in into EQ+/RTD in order to start RTD server.");
                // The checks below run only after the refused attempt has finished.
                Wait.Until(() => !Controller.reconnectNeeded, "reconnect to end");
                Assert.False(UserConfigurationBean.getInstance().LoggedIn);
                Assert.Equal(session, File.ReadAllText(peltavel));

                // The proxy address and port are stored here, although the first switch stays
                // "FALSE".
                RtdFunctions.SetProxy("FALSE", "TRUE", "FALSE", "127.0.0.1", "3128", "demo", "secret", "pw", "pu");
                rtd.WaitForStreams();
            }
            Assert.True(UserConfigurationBean.getInstance().LoggedIn);
            Assert.StartsWith("SESSION_ID=", File.ReadAllText(peltavel));
            Assert.NotEqual(session, File.ReadAllText(peltavel));
            RtdFunctions.SetThrottleValue(7);
            Assert.Equal(7, RtdFunctions.GetThrottleValue());
            Assert.Equal(new object[] { "demo", "secret", "127.0.0.1", "3128", "pu", "pw", "FALSE", "TRUE", "FALSE" },
                new object[] { RtdFunctions.GetUserName(), RtdFunctions.GetPassword(), RtdFunctions.GetProxyIP(), RtdFunctions.GetProxyPort(),
                    RtdFunctions.GetProxyUserName(), RtdFunctions.GetProxyPassword(), RtdFunctions.GetProxySetting(), RtdFunctions.GetLoginSetting(),
                    RtdFunctions.GetProxyLoginSetting() });
            // The conf file is checked for the exact stored forms of the password and proxy
            // password, not the typed values.
            string conf = File.ReadAllText(rtd.ConfFile);
            Assert.Contains("password=c2VjcmV0", conf);
            Assert.Contains("proxyPassword=cHc=", conf);
        }

        /// <summary>
        /// Clearing the cell and asking twice for a reconnect gives one "Already in Reconnecting
        /// state." message and exactly one extra sign-in. The cell then refills with 112.5, the
        /// last price posted in A06b.
        /// </summary>
        [Fact]
        public void A12_ReconnectSignsInAgainAndRefillsTheCells()
        {
            int last = rtd.Topics["LAST@IBM"];
            int signIns = rtd.SignIns();
            using (Dialogs dialogs = new Dialogs())
            {
                rtd.Sheet.Cells[last] = null;
                RtdFunctions.RequestReconnect();
                RtdFunctions.RequestReconnect();
                dialogs.WaitFor("Already in Reconnecting state.");
                rtd.WaitForStreams();
            }
            Assert.Equal(signIns + 1, rtd.SignIns());
            rtd.Sheet.WaitFor(last, 112.5);
        }

        /// <summary>
        /// A single later reconnect request shows no dialog and signs in once more, so the state
        /// left by A12 does not block it.
        /// </summary>
        [Fact]
        public void A12b_ReconnectAskedBeforeTheServerStartedLeavesLaterOnesWorking()
        {
            int signIns = rtd.SignIns();
            using (Dialogs dialogs = new Dialogs())
            {
                RtdFunctions.RequestReconnect();
                rtd.WaitForStreams();
                Assert.Empty(dialogs.Seen);
            }
            Assert.Equal(signIns + 1, rtd.SignIns());
        }

        /// <summary>
        /// Starts tinyproxy with basic authentication on a free port and signs in through it with
        /// the proxy user and password. Its log then shows the sign-in, snapshot and GET requests
        /// passing through; rtd.Proxy keeps the process.
        /// </summary>
        [Fact]
        public void A13_ProxyCarriesEveryRequestWithItsCredentials()
        {
            int port = RtdFixture.FreePort();
            string dir = Path.Combine(rtd.DeploymentDir, "proxy");
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "tinyproxy.conf"), new[]
            {
                "Port " + port, "Listen 127.0.0.1", "Allow 127.0.0.1", "Timeout 600", "MaxClients 50",
                "BasicAuth pu pw", "LogLevel Connect", "LogFile \"" + Path.Combine(dir, "tinyproxy.log") + "\""
            });
            rtd.Proxy = Process.Start(new ProcessStartInfo("tinyproxy", "-d -c " + Path.Combine(dir, "tinyproxy.conf")) { UseShellExecute = false });
            // The log file appears only once tinyproxy has started, so the wait treats its
            // existence as readiness.
            Wait.Until(() => File.Exists(Path.Combine(dir, "tinyproxy.log")), "tinyproxy to start");
            // Requests to localhost never use a proxy, so the add-in reaches the server as quotes.test.
            rtd.SetConf("validateAPI", "http://quotes.test:" + rtd.Server.Port + "/validate");
            rtd.SetConf("domain", "http://quotes.test:" + rtd.Server.Port + "/");
            using (new Dialogs())
            {
                // The proxy credentials "pw" and "pu" match "BasicAuth pu pw", which is user pu
                // with password pw.
                RtdFunctions.SetProxy("TRUE", "TRUE", "TRUE", "127.0.0.1", port.ToString(), "demo", "secret", "pw", "pu");
                rtd.WaitForStreams();
            }
            rtd.Post("/quote?T=IBM&L=222.5");
            rtd.Sheet.WaitFor(rtd.Topics["LAST@IBM"], 222.5);
            // The log is read after the quote has arrived, so the sign-in, snapshot and stream
            // requests have all passed by then.
            string log = File.ReadAllText(Path.Combine(dir, "tinyproxy.log"));
            Assert.Contains("POST http://quotes.test:" + rtd.Server.Port + "/validate?STREAMERTYPE=ALL", log);
            Assert.Contains("POST http://quotes.test:" + rtd.Server.Port + "/snap", log);
            // Each request shows twice, before and after the proxy asks for credentials.
            Assert.Equal(5, log.Split('\n').Where(l => l.Contains("GET http://quotes.test:")).Select(l => l.Substring(l.IndexOf("GET "))).Distinct().Count());
        }

        /// <summary>
        /// With the test add-in opened, a malformed throttleValue makes GetThrottleValue throw a
        /// FormatException, which ExcelIntegration.HandleUnhandledException turns into cell text
        /// starting "!!! EXCEPTION:". The finally puts the value 3 back.
        /// </summary>
        [Fact]
        public void A14_AddInLoadTurnsAFunctionsExceptionIntoCellText()
        {
            new AsyncTestAddIn().AutoOpen();
            rtd.SetConf("throttleValue", "many");
            try
            {
                object cell;
                try { cell = RtdFunctions.GetThrottleValue(); }
                catch (Exception e) { cell = ExcelIntegration.HandleUnhandledException(e); }
                Assert.StartsWith("!!! EXCEPTION: System.FormatException", (string)cell);
            }
            finally
            {
                rtd.SetConf("throttleValue", "3");
            }
        }

        /// <summary>
        /// OnConnection keeps the very application and add-in objects it is given in private
        /// fields, which are read here by reflection.
        /// </summary>
        [Fact]
        public void A15_ComAddInKeepsWhatOfficeHandsIt()
        {
            Connect connect = new Connect();
            object application = new object(), addIn = new object();
            Array custom = new object[0];
            connect.OnConnection(application, default(Extensibility.ext_ConnectMode), addIn, ref custom);
            Assert.Same(application, typeof(Connect).GetField("applicationObject", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connect));
            Assert.Same(addIn, typeof(Connect).GetField("addinInstance", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connect));
        }

        /// <summary>
        /// The listener answers 200 on /ok and 401 elsewhere. A 401 is not retried and shows
        /// "Session Expired" with the URL appended, and three refused calls, with a success between
        /// the second and third, give exactly two such messages. Unreachable ports are tried twice,
        /// counted by log lines.
        /// </summary>
        [Fact]
        public void A16_ExecuteApiStopsOn401AndTriesTwiceWhenUnreachable()
        {
            int hits = 0;
            string url;
            HttpListener listener = RtdFixture.Serve(context =>
            {
                Interlocked.Increment(ref hits);
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/ok" ? 200 : 401;
                return "";
            }, out url);
            string denied = url + "denied";
            NetworkController network = new NetworkController();
            using (Dialogs dialogs = new Dialogs())
            {
                Assert.Null(network.executeAPI(denied));
                Assert.Equal(1, hits);
                dialogs.WaitFor("Session Expired. Please re-login." + denied);
                Assert.Null(network.executeAPI(denied));
                Assert.Equal("", network.executeAPI(url + "ok"));
                Assert.Null(network.executeAPI(denied));
                Wait.Until(() => dialogs.Seen.Count == 2, "the second session-expired message");
                // The pause gives a third message time to appear before the count is checked
                // again.
                Thread.Sleep(300);
                Assert.Equal(2, dialogs.Seen.Count);

                // The second failed try asks to log in again, with a body or without.
                string log = Path.Combine(rtd.DeploymentDir, "RTDLogFile.txt");
                Func<int> attempts = () => File.ReadAllText(log).Split('\n').Count(l => l.Contains("web exception in execute API "));
                int before = attempts();
                // FreePort returns a port with nothing listening on it, so the call fails to
                // connect.
                Assert.Null(network.executeAPI("http://localhost:" + RtdFixture.FreePort() + "/"));
                Assert.Equal(before + 2, attempts());
                dialogs.WaitFor("Unable to connect. Please relogin.");
                Assert.Equal("", network.executeAPI(url + "ok"));
                Assert.Null(network.executeAPIWithBody("http://localhost:" + RtdFixture.FreePort() + "/", "{}"));
                Assert.Equal(before + 4, attempts());
                Wait.Until(() => dialogs.Seen.Count(d => d.Contains("Unable to connect. Please relogin.")) == 2, "the second unable-to-connect message");
            }
            // The listener is closed by hand because it was not opened in a using block.
            listener.Close();
        }

        /// <summary>
        /// Pairs before the first T code are dropped and an unknown code such as zz is skipped.
        /// Every pair after that becomes "FIELD@TICKER" with its value, and each new T switches the
        /// ticker. The date comes out as month/day/two-digit year, and a one-digit hour keeps no
        /// leading zero.
        /// </summary>
        [Fact]
        public void A17_StreamMessageParserMapsCodesFromTheTickerOn()
        {
            Queue queue = Queue.Synchronized(new Queue());
            MethodInfo parse = typeof(RtdStreamer).GetMethod("parseStreamerMessage", BindingFlags.NonPublic | BindingFlags.Instance);
            parse.Invoke(new RtdStreamer(queue), new object[] { "L:1|T:.TIME|zz:9|L:7|d:20261214|t:82421|T:.TIME_OP|B:2" });
            Assert.Equal(new[] { "LAST@.TIME=7", "TRADE_DATE@.TIME=12/14/26", "LTT@.TIME=8:24:21", "BID@.TIME_OP=2" },
                queue.ToArray().Cast<string[]>().Select(m => m[0] + "=" + m[1]).ToArray());
        }

        /// <summary>
        /// An empty validateAPI and an unreachable one each show their own message. A sign-in
        /// answer with only status "1" turns the cleared STATUS cell back to "TRUE". The real URL
        /// is then restored and validated again, so Z99 runs against the fixture server.
        /// </summary>
        [Fact]
        public void A18_SignInShowsWhyItFailed()
        {
            string validateAPI = RTDProperties.getInstance().get("validateAPI");
            using (Dialogs dialogs = new Dialogs())
            {
                rtd.SetConf("validateAPI", "");
                UserConfigurationBean.getInstance().handleUserSessionValidation();
                dialogs.WaitFor("Installation Issue: Cannot find Validate API");
                rtd.SetConf("validateAPI", "http://localhost:" + RtdFixture.FreePort() + "/validate");
                UserConfigurationBean.getInstance().handleUserSessionValidation();
                dialogs.WaitFor("Server Issue: No Validate API response");
            }
            // A sign-in answer without the update flag still signs in.
            int status = rtd.Topics["STATUS@CONNECT_STATUS"];
            string url;
            using (RtdFixture.Serve(context => "{\"status\":\"1\"}", out url))
            {
                rtd.SetConf("validateAPI", url + "validate");
                rtd.Sheet.Cells[status] = null;
                UserConfigurationBean.getInstance().handleUserSessionValidation();
                rtd.Sheet.WaitFor(status, "TRUE");
            }
            rtd.SetConf("validateAPI", validateAPI);
            UserConfigurationBean.getInstance().handleUserSessionValidation();
        }

        /// <summary>
        /// Terminating the server disconnects the sheet, lets messageHandler and
        /// reconnectRequestThread end within five seconds each, and sends an unsubscribe for
        /// ALL_TICKERS; the Z prefix keeps this test after every other one.
        /// </summary>
        [Fact]
        public void Z99_ServerTerminateUnsubscribesAllTickers()
        {
            rtd.Controller.ServerTerminate();
            Assert.True(rtd.Sheet.Disconnected);
            foreach (string thread in new[] { "messageHandler", "reconnectRequestThread" })
                Assert.True(((Thread)typeof(Controller).GetField(thread, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rtd.Controller)).Join(5000), thread + " ends");
            Wait.Until(() => rtd.Requests().Contains("/unsubscribe?TICKERS=ALL_TICKERS"), "the unsubscribe of all tickers");
        }
    }
}
