// Stand-in for Excel-DNA's RTD interfaces and for Excel's RTD manager: it starts the RTD server
// named by a progId, connects topics, takes the values the server pushes and hands the newest
// one to the cell's formula.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ExcelDna.Integration.Rtd
{
    public interface IRTDUpdateEvent
    {
        void UpdateNotify();
        void Disconnect();
    }

    public interface IRtdServer
    {
        int ServerStart(IRTDUpdateEvent CallbackObject);
        object ConnectData(int topicId, ref Array strings, ref bool newValues);
        Array RefreshData(ref int topicCount);
        void DisconnectData(int topicId);
        int Heartbeat();
        void ServerTerminate();
    }

    /// <summary>
    /// Excel's side of RTD. The host reads Calls to tell RTD formulas from others, and calls
    /// Shutdown where Excel would close.
    /// </summary>
    public static class RtdHost
    {
        private static readonly object gate = new object();
        private static readonly Dictionary<string, Server> servers = new Dictionary<string, Server>();
        private static int nextTopicId;

        public static int Calls { get; private set; }

        internal static object Rtd(string progId, string serverName, string[] topics)
        {
            lock (gate)
            {
                Calls++;
                Server server;
                if (!servers.TryGetValue(progId, out server))
                {
                    Type type = FindType(progId);
                    if (type == null)
                        return "#N/A";
                    server = new Server((IRtdServer)Activator.CreateInstance(type));
                    servers[progId] = server;
                    server.Instance.ServerStart(server);
                }
                string key = serverName + "\u0001" + string.Join("\u0001", topics);
                int topicId;
                if (!server.Topics.TryGetValue(key, out topicId))
                {
                    topicId = nextTopicId++;
                    server.Topics[key] = topicId;
                    Array strings = topics;
                    bool newValues = true;
                    server.Values[topicId] = server.Instance.ConnectData(topicId, ref strings, ref newValues);
                }
                return server.Values[topicId];
            }
        }

        /// <summary>
        /// What Excel does on exit: DisconnectData for every topic, then ServerTerminate. An
        /// exception from the server is written to the error output, and the shutdown goes on.
        /// </summary>
        public static void Shutdown()
        {
            List<Server> all;
            lock (gate)
            {
                all = new List<Server>(servers.Values);
                servers.Clear();
            }
            foreach (Server server in all)
            {
                foreach (int topicId in server.Topics.Values)
                    Call(() => server.Instance.DisconnectData(topicId));
                Call(server.Instance.ServerTerminate);
            }
        }

        private static void Call(Action call)
        {
            try { call(); }
            catch (Exception e) { Console.Error.WriteLine("RTD server call failed: " + e.GetType().FullName + ": " + e.Message); }
        }

        private static Type FindType(string progId)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (Type type in types)
                {
                    if (type == null || !typeof(IRtdServer).IsAssignableFrom(type))
                        continue;
                    ProgIdAttribute attribute = type.GetCustomAttribute<ProgIdAttribute>();
                    if (type.FullName == progId || (attribute != null && attribute.Value == progId))
                        return type;
                }
            }
            return null;
        }

        private class Server : IRTDUpdateEvent
        {
            public readonly IRtdServer Instance;
            public readonly Dictionary<string, int> Topics = new Dictionary<string, int>();
            public readonly Dictionary<int, object> Values = new Dictionary<int, object>();
            private bool disconnected;

            public Server(IRtdServer instance)
            {
                Instance = instance;
            }

            public void UpdateNotify()
            {
                if (disconnected)
                    return;
                int topicCount = 0;
                Array data = Instance.RefreshData(ref topicCount);
                lock (gate)
                {
                    for (int i = 0; i < data.GetLength(1); i++)
                        Values[(int)data.GetValue(0, i)] = data.GetValue(1, i);
                }
            }

            public void Disconnect()
            {
                disconnected = true;
            }
        }
    }
}
