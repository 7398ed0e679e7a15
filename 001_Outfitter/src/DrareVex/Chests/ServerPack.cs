using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>The handshake with the server pack: a hello from the client and the server's answer, over the game's routed calls.</summary>
    internal static class ServerPack
    {
        /// <summary>The name the hello is sent under.</summary>
        internal const string HelloName = "modprojects.serverpack.hello";
        /// <summary>The version of the hello's and the answer's layout.</summary>
        internal const int Protocol = 1;

        /// <summary>The name the server's answer is delivered under, per assembly.</summary>
        internal static readonly string ReplyName = ReplyPrefix + typeof(ServerPack).Assembly.GetName().Name.ToLowerInvariant();

        private const string ReplyPrefix = "modprojects.serverpack.reply.";

        // The hello is said again every ten seconds while connected.
        internal const float HelloEvery = 10f;
        // A change to what is said waits at least this long after the last hello.
        internal const float HelloAtMostEvery = 2f;
        // How often what is said is gathered to see whether it has changed.
        internal const float LookEvery = 0.25f;
        // How long an answer counts without the server answering again.
        internal const float AnswerLasts = 60f;

        // The keys and the functions that give their values, in the order they are said.
        private static readonly List<KeyValuePair<string, Func<string>>> Sayings = new List<KeyValuePair<string, Func<string>>>();

        // The connection, and what has been said on it.
        private static object connectedTo;
        private static float saidAt = float.NegativeInfinity;
        private static float firstSaidAt = float.NegativeInfinity;
        private static float lookedAt = float.NegativeInfinity;
        private static bool replying;
        private static long saidTo;
        private static List<KeyValuePair<string, string>> said;
        // The answer, and who sent it.
        private static Answer answer;
        private static long answeredBy;
        private static float answeredAt = float.NegativeInfinity;
        private static bool toldRuns;
        private static bool toldBad;

        // Hooks into the game, replaceable so the class can be used on its own.
        internal static Func<long> ServerId = () =>
        {
            ZNet net = ZNet.instance;
            ZNetPeer serverPeer = net != null && !net.IsServer() ? net.GetServerPeer() : null;
            return serverPeer != null ? serverPeer.m_uid : 0L;
        };

        internal static Func<object> Connection = () => ZRoutedRpc.instance;
        internal static Func<float> Clock = () => Time.realtimeSinceStartup;
        internal static Action<string> Info = text => ZLog.Log(text);
        internal static Action<string> Warning = text => ZLog.LogWarning(text);

        /// <summary>Adds a key to what the hello says, or replaces the function of one already there. <paramref name="value"/> is called each time the hello is gathered.</summary>
        internal static void Say(string key, Func<string> value)
        {
            if (string.IsNullOrEmpty(key) || value == null) return;
            for (int i = 0; i < Sayings.Count; i++)
            {
                if (Sayings[i].Key == key) { Sayings[i] = new KeyValuePair<string, Func<string>>(key, value); return; }
            }
            Sayings.Add(new KeyValuePair<string, Func<string>>(key, value));
        }

        /// <summary>Whether the server this player is connected to has answered, recently enough to count.</summary>
        internal static bool Answered { get { return answer != null && FromThisServer() && Clock() - answeredAt < AnswerLasts; } }

        /// <summary>What the server says of itself while its answer counts; <c>null</c> otherwise.</summary>
        internal static string Version { get { return Answered ? answer.ServerPack : null; } }

        /// <summary>Whether the server said the module runs there. False until that is known.</summary>
        internal static bool Runs(string moduleId)
        {
            if (Answered) { ModuleAnswer module = answer.Find(moduleId); if (module != null) return module.On; }
            return false;
        }

        /// <summary>What the server said one of a module's values was; <c>null</c> until that is known.</summary>
        internal static string Value(string moduleId, string key)
        {
            if (!Answered) return null;
            ModuleAnswer module = answer.Find(moduleId);
            return module != null ? module.Value(key) : null;
        }

        /// <summary>When the last answer came, and when the first hello to this server was said, by the Clock.</summary>
        internal static float AnsweredAt { get { return answeredAt; } }
        internal static float FirstSaidAt { get { return firstSaidAt; } }

        /// <summary>What one look at the connection does: speak to a new server or when the hello is due, look for changes when enough time
        /// has passed, and otherwise wait.</summary>
        internal static Turn Next(bool sameServer, float now, float lastSaid, float lastLooked)
        {
            if (!sameServer || now - lastSaid >= HelloEvery) return Turn.Say;
            if (now - lastSaid < HelloAtMostEvery || now - lastLooked < LookEvery) return Turn.Wait;
            return Turn.Look;
        }

        /// <summary>Registers for the answer on each new connection, and says the hello to the server while a local player is in.</summary>
        internal static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            if (rpc != connectedTo)
            {
                NewConnection(rpc);
                try { rpc.Register<ZPackage>(ReplyName, Receive); replying = true; }
                catch (ArgumentException) { }
            }

            long server = ServerId();
            if (!replying || server == 0L || Player.m_localPlayer == null) return;

            float now = Clock();
            Turn turn = Next(server == saidTo, now, saidAt, lookedAt);
            if (turn == Turn.Wait) return;

            lookedAt = now;
            List<KeyValuePair<string, string>> says = Gather();
            if (turn == Turn.Look && Same(says, said)) return;

            Sent(server, now, says);
            rpc.InvokeRoutedRPC(server, HelloName, Hello(ReplyName, Sender(), says));
        }

        /// <summary>What one turn at the connection came to: nothing, a look at what is said, or speaking.</summary>
        internal enum Turn { Wait, Look, Say }

        /// <summary>Notes that a hello was said to the server, and when.</summary>
        internal static void Sent(long server, float now, List<KeyValuePair<string, string>> says)
        {
            saidAt = now;
            lookedAt = now;
            if (server != saidTo || float.IsNegativeInfinity(firstSaidAt)) firstSaidAt = now;
            saidTo = server;
            said = says;
        }

        /// <summary>The value last said for a key; <c>null</c> if none was.</summary>
        internal static string Said(string key)
        {
            if (said == null || key == null) return null;
            foreach (KeyValuePair<string, string> pair in said) if (pair.Key == key) return pair.Value;
            return null;
        }

        internal static List<KeyValuePair<string, string>> Gather()
        {
            List<KeyValuePair<string, string>> says = new List<KeyValuePair<string, string>>(Sayings.Count);
            foreach (KeyValuePair<string, Func<string>> saying in Sayings)
            {
                string value;
                try { value = saying.Value() ?? string.Empty; }
                catch (Exception) { continue; }
                says.Add(new KeyValuePair<string, string>(saying.Key, value));
            }
            return says;
        }

        internal static bool Same(List<KeyValuePair<string, string>> a, List<KeyValuePair<string, string>> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i].Key != b[i].Key || a[i].Value != b[i].Value) return false;
            return true;
        }

        /// <summary>The hello: the protocol's number, the reply name, who sends it, and what it says, each as key and value.</summary>
        internal static ZPackage Hello(string replyName, string from, IList<KeyValuePair<string, string>> says)
        {
            ZPackage package = new ZPackage();
            package.Write(Protocol);
            package.Write(replyName ?? string.Empty);
            package.Write(from ?? string.Empty);
            package.Write(says != null ? says.Count : 0);
            if (says != null) foreach (KeyValuePair<string, string> pair in says) { package.Write(pair.Key ?? string.Empty); package.Write(pair.Value ?? string.Empty); }
            return package;
        }

        /// <summary>Reads the server's answer; throws when the package is not one.</summary>
        internal static Answer Read(ZPackage package)
        {
            int protocol = package.ReadInt();
            if (protocol < 1) return null;
            Answer answer = new Answer { Protocol = protocol, ServerPack = package.ReadString() };
            int count = Count(package.ReadInt());
            for (int i = 0; i < count; i++)
            {
                ModuleAnswer module = new ModuleAnswer { Id = package.ReadString(), Version = package.ReadString(), On = package.ReadBool() };
                int values = Count(package.ReadInt());
                for (int j = 0; j < values; j++) { string key = package.ReadString(); module.Values[key] = package.ReadString(); }
                answer.Modules.Add(module);
            }
            return answer;
        }

        internal static void Receive(long from, ZPackage package)
        {
            long server = ServerId();
            if (server == 0L || from != server || package == null) return;
            Answer read;
            try { read = Read(package); }
            catch (Exception e)
            {
                if (!toldBad) { toldBad = true; Warning("[CyvaRo Mods chest service] The server pack's answer couldn't be read, so it's ignored: " + e.Message + ". Said once a connection."); }
                return;
            }
            if (read == null) return;
            answer = read;
            answeredBy = from;
            answeredAt = Clock();
            if (!toldRuns) { toldRuns = true; Info("[CyvaRo Mods chest service] The server runs " + read.Describe() + ". Said once a connection."); }
        }

        /// <summary>Back to the starting state for a changed connection.</summary>
        internal static void NewConnection(object connection)
        {
            connectedTo = connection;
            replying = false;
            answer = null;
            answeredBy = 0L;
            answeredAt = float.NegativeInfinity;
            saidAt = float.NegativeInfinity;
            firstSaidAt = float.NegativeInfinity;
            lookedAt = float.NegativeInfinity;
            saidTo = 0L;
            said = null;
            toldRuns = false;
            toldBad = false;
        }

        private static int Count(int count)
        {
            if (count < 0 || count > MostEntries) throw new System.FormatException("a count of " + count);
            return count;
        }

        // More modules and values than any kit will have: a count past this ends the read, so that a malformed package can't make a client allocate.
        internal const int MostEntries = 512;

        /// <summary>This plugin's name and version, as the hello carries them.</summary>
        private static string Sender()
        {
            if (sender != null) return sender;
            try
            {
                foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
                {
                    if (plugin?.Instance == null || plugin.Instance.GetType().Assembly != typeof(ServerPack).Assembly || plugin.Metadata == null) continue;
                    sender = plugin.Metadata.Name + " " + plugin.Metadata.Version;
                    return sender;
                }
            }
            catch (Exception) { }
            AssemblyName self = typeof(ServerPack).Assembly.GetName();
            sender = self.Name + " " + self.Version;
            return sender;
        }

        /// <summary>Whether the answer in hand came from the server the player is on now, over the current connection.</summary>
        private static bool FromThisServer()
        {
            return answeredBy != 0L && ServerId() == answeredBy && connectedTo != null && connectedTo == Connection();
        }

        private static string sender;

        /// <summary>The server's answer: its pack and the modules it runs.</summary>
        internal sealed class Answer
        {
            internal int Protocol;
            internal string ServerPack;
            internal readonly List<ModuleAnswer> Modules = new List<ModuleAnswer>();

            internal ModuleAnswer Find(string id)
            {
                if (id == null) return null;
                foreach (ModuleAnswer module in Modules) if (module.Id == id) return module;
                return null;
            }

            internal string Describe()
            {
                List<string> parts = new List<string>();
                foreach (ModuleAnswer module in Modules) parts.Add(module.Id + " " + module.Version + (module.On ? string.Empty : " (off)"));
                return ServerPack + ": " + (parts.Count > 0 ? string.Join(", ", parts) : "no modules");
            }
        }

        /// <summary>One module's part of the answer.</summary>
        internal sealed class ModuleAnswer
        {
            internal string Id;
            internal string Version;
            internal bool On;
            internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);

            internal string Value(string key)
            {
                if (key == null || !Values.TryGetValue(key, out string value)) return null;
                return value;
            }
        }
    }
}
