using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dissonance.Integrations.Unity_NFGO;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The plugin keeps its state in static fields and the tests read the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class PluginTests
    {
        private const string Codec = "01 000003c0 0000bb80 ";
        private const string Handshake = "8bc7 04 " + Codec + "0004 626f62";

        private static readonly VoiceReceiver voice;

        // One plugin for the test process, added as the example host adds it, with one frame run.
        static PluginTests()
        {
            NetworkManager.Singleton = new NetworkManager { IsServer = true, LocalClientId = 0 };
            var host = new GameObject();
            host.AddComponent<Plugin>();
            voice = new VoiceReceiver();
            host.SendMessage("Update");
        }

        // A length-prefixed string of n 'a' characters, in hex.
        private static string Name(int n)
        {
            return (n + 1).ToString("x4") + string.Concat(Enumerable.Repeat("61", n));
        }

        // Hands a packet, in hex, to a handler: as a named message behind its little-endian length,
        // or the declared one, else to the raw handler. Returns the log when dropped, null when delivered.
        private static string Send(ulong sender, string hex, bool named = true, uint? declared = null)
        {
            byte[] packet = Convert.FromHexString(hex.Replace(" ", ""));
            byte[] message = named
                ? BitConverter.GetBytes(declared ?? (uint)packet.Length).Concat(packet).ToArray()
                : packet;
            var reader = new FastBufferReader(message);
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            voice.Received = null;
            try
            {
                if (named) voice.NamedMessageHandler(sender, reader);
                else voice.ReceivePacket((ushort)sender, reader);
            }
            finally
            {
                Console.SetOut(console);
            }
            return voice.Received == null ? log.ToString() : null;
        }

        [Fact]
        public void StartDropsLongNameAndDeliversGoodHandshake()
        {
            Assert.Contains("Dropped packet from 100: name is 70 characters (limit 64)",
                Send(100, "8bc7 04 " + Codec + Name(70)));
            Assert.Null(Send(100, Handshake));
            Assert.Equal(17, voice.Received.Length);
        }
    }
}
