/*
 * Builds the shared environment for the tests: a new config home per run, an in-process quote
 * server, a conf file aimed at that server, and one Controller started with a Sheet that plays
 * Excel's part. Sheet connects topics through ConnectData and stores what RefreshData returns each
 * time UpdateNotify is called. The helpers read the server's request log to count sign-ins and
 * resubscribes, run small HTTP listeners, and poll conditions with a 30-second limit. Dialogs
 * closes any open forms from a background thread and records their text. ByName orders a class's
 * test cases ordinally by method name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ExcelDna.Integration.Rtd;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace DrataVio.Tests
{
    /// <summary>
    /// One stand-in server started in-process, a test rtd.conf pointing at it, and one Controller
    /// for the whole run, driven by Sheet as Excel drives it.
    /// </summary>
    public class RtdFixture : IDisposable
    {
        public readonly QuoteServer.QuoteServer Server;
        public readonly Controller Controller;
        public readonly Sheet Sheet;
        public readonly string ConfFile, DeploymentDir;
        public readonly Dictionary<string, int> Topics = new Dictionary<string, int>();
        public Process Proxy;

        public RtdFixture()
        {
            // The GUID in "N" format is 32 hex digits with no dashes, so each run gets its own
            // directory under the temp path, and the environment variable is set before anything
            // else in the setup runs.
            string home = Path.Combine(Path.GetTempPath(), "dratavio-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            DeploymentDir = Path.Combine(home, "Sun", "Java", "Deployment");
            Server = new QuoteServer.QuoteServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quotes.txt"),
                "demo", "secret", RtdFunctions.GetRTDVersion(), "http://localhost/DrataVio.zip");
            // Server.Port is read only after this Start call, which is given 0, so every URL below
            // depends on Start having run first.
            Server.Start(0, "quotes.test");
            ConfFile = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../conf/rtd.conf"));
            // File.WriteAllLines throws if the directory is missing, so the conf directory, one
            // level above the test binaries, is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfFile));
            File.WriteAllLines(ConfFile, new[]
            {
                "validateAPI=http://localhost:" + Server.Port + "/validate", "domain=http://localhost:" + Server.Port + "/",
                "timeout=5000", "LoggingEnabled=1", "login_enabled=TRUE", "proxy_enabled=FALSE", "proxy_login_enabled=FALSE",
                "throttleValue=3", "username=demo", "password=" + Controller.base64Encode("secret")
            });
            // Dropping the cached instance here, as SetConf does, means the next read loads the
            // conf just written.
            RTDProperties.disposeInstance();
            // A reconnect asked for before the first RTD cell starts the server.
            RtdFunctions.RequestReconnect();
            Controller = new Controller();
            Sheet = new Sheet(Controller);
            // The Controller is created and started with the Sheet only after the conf is in place
            // and the reconnect has been requested.
            Controller.ServerStart(Sheet);
        }

        /// <summary>Sets one key of rtd.conf as the add-in does, and reloads it.</summary>
        public void SetConf(string key, string value)
        {
            RTDProperties.getInstance().set(key, value);
            RTDProperties.disposeInstance();
        }

        public void Post(string pathAndQuery)
        {
            using (WebClient client = new WebClient { Proxy = null })
                client.UploadString("http://localhost:" + Server.Port + pathAndQuery, "");
        }

        public List<string> Requests()
        {
            // The copy is taken while holding a lock on the list, so callers get a snapshot they
            // can enumerate on their own.
            lock (Server.Requests)
                return Server.Requests.ToList();
        }

        public int SignIns()
        {
            return Requests().Count(r => r.StartsWith("/validate?STREAMERTYPE=ALL"));
        }

        /// <summary>Waits until a reconnect is over and the five streams of the last sign-in asked to resubscribe.</summary>
        public void WaitForStreams()
        {
            Wait.Until(() => !Controller.reconnectNeeded, "reconnect to end");
            Wait.Until(() =>
            {
                List<string> requests = Requests();
                // FindLastIndex gives -1 when no sign-in has happened yet, and Skip(-1) skips
                // nothing, so in that case resubscribes are counted across the whole log.
                int signIn = requests.FindLastIndex(r => r.StartsWith("/validate?STREAMERTYPE=ALL"));
                return requests.Skip(signIn).Count(r => r.StartsWith("/resubscribe")) >= 5;
            }, "five streams to connect");
        }

        /// <summary>The settings the last sign-in answered with, where the add-in finds its URLs.</summary>
        public static Properties SignInAnswer()
        {
            return (Properties)typeof(UserConfigurationBean).GetField("prop", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(UserConfigurationBean.getInstance());
        }

        /// <summary>A server of a test's own on a free port: answer sets each response's status and gives its body.</summary>
        public static HttpListener Serve(Func<HttpListenerContext, string> answer, out string url)
        {
            url = "http://localhost:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Mono leaves IsListening true after Close, so the thread ends when GetContext fails;
            // looping on that failure would throw without pause.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    try
                    {
                        // The length is set before the body is written, and Close sends the
                        // response. If answer or the write throws, only that request is dropped
                        // and the loop keeps serving.
                        byte[] body = Encoding.ASCII.GetBytes(answer(context));
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        public static int FreePort()
        {
            // Binding port 0 on loopback lets the OS assign a port. Stopping the probe frees it
            // again for the caller.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Proxy is set only by tests that start one, so it is killed only then.
            if (Proxy != null)
                Proxy.Kill();
            Server.Stop();
        }
    }

    /// <summary>Excel's part: topics connected by id, and the values RefreshData hands back.</summary>
    public class Sheet : IRTDUpdateEvent
    {
        private readonly Controller server;
        private int lastTopic;
        public readonly ConcurrentDictionary<int, object> Cells = new ConcurrentDictionary<int, object>();
        public volatile bool Disconnected;

        public Sheet(Controller server)
        {
            this.server = server;
        }

        public int Add(string symbol, string field, out object first)
        {
            // Interlocked.Increment gives ids 1, 2, 3 and so on, with no duplicates even when
            // topics are added from several threads.
            int topic = Interlocked.Increment(ref lastTopic);
            Array strings = new[] { symbol, field };
            bool newValues = true;
            // The topic strings and newValues are passed by ref, and the value returned here is
            // what the cell shows first.
            first = server.ConnectData(topic, ref strings, ref newValues);
            return topic;
        }

        public void UpdateNotify()
        {
            int count = 0;
            // The returned array has one column per topic: row 0 holds the topic id and row 1 its
            // new value. The count passed in is not read afterwards.
            Array data = server.RefreshData(ref count);
            for (int i = 0; i < data.GetLength(1); i++)
                Cells[(int)data.GetValue(0, i)] = data.GetValue(1, i);
        }

        public void Disconnect()
        {
            Disconnected = true;
        }

        public void WaitFor(int topic, object value)
        {
            object cell = null;
            // The lambda captures cell, so a timeout message shows the last value seen. Equals
            // compares boxed values, so a boxed 5 matches 5, but a boxed 5 does not match 5.0.
            Wait.Until(() => Cells.TryGetValue(topic, out cell) && Equals(cell, value), "topic " + topic + " to be " + value + ", is " + cell);
        }
    }

    public static class Wait
    {
        public static void Until(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before any sleep, so one already true returns at once.
            // Otherwise it is polled every 50 ms until more than 30 seconds have passed.
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > 30)
                    throw new TimeoutException("Waited for " + what);
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Closes every form that opens while it lives (message boxes and the update dialog are modal)
    /// and keeps the texts they showed.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly List<string> seen = new List<string>();
        private readonly Thread closer;
        private volatile bool stop;

        public Dialogs()
        {
            closer = new Thread(() =>
            {
                while (!stop)
                {
                    try
                    {
                        // ToList takes a snapshot because closing a form changes OpenForms. Invoke
                        // runs Close on the thread that owns the form.
                        foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.IsHandleCreated).ToList())
                        {
                            lock (seen)
                                seen.Add(TextOf(form));
                            form.Invoke((Action)form.Close);
                        }
                    }
                    catch (Exception) { }
                    Thread.Sleep(100);
                }
            });
            closer.IsBackground = true;
            closer.Start();
        }

        public List<string> Seen
        {
            get { lock (seen) return seen.ToList(); }
        }

        public void WaitFor(string text)
        {
            Wait.Until(() => Seen.Any(s => s.Contains(text)), "a dialog showing " + text);
        }

        /// <summary>A form's own text, a message box's message, and its controls' texts.</summary>
        private static string TextOf(Control control)
        {
            // The private msgbox_text field is looked up on the control's own type. If that type
            // has no such field, an empty string is used, and the method then recurses into every
            // child control.
            FieldInfo message = control.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return control.Text + " " + (message == null ? "" : message.GetValue(control)) + " "
                + string.Join(" ", control.Controls.Cast<Control>().Select(TextOf));
        }

        public void Dispose()
        {
            stop = true;
            // Join waits for the current pass to end, so no form is closed after Dispose returns.
            closer.Join();
        }
    }

    /// <summary>Runs the tests of a class in the order of their names.</summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // Ordinal order puts "Test10" before "Test2" and capital letters before lowercase
            // ones, so test names have to be chosen with that in mind.
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }
}
