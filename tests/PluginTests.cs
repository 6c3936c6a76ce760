/*
 * These are xUnit tests for a packet filter plugin that share one static VoiceReceiver and one
 * NetworkManager set up once per process. Each test builds a packet from spaced hex, passes it
 * through Send to a handler, and reads the captured console output. Send returns the console
 * output when the packet was dropped and null when the receiver got it. The plugin keeps
 * per-sender state, so each test uses its own sender ids to keep flood counts and logged-once
 * reasons from carrying over between tests.
 */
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
        private const string BadCodec = "8bc7 04 02 000003c0 0000bb80 0004 626f62";

        /// <summary>
        /// Shared by every test; Send clears its Received field before each call, so after a call
        /// it is non-null only when that packet got through.
        /// </summary>
        private static readonly VoiceReceiver voice;

        // One plugin for the test process, added as the example host adds it, with one frame run.
        static PluginTests()
        {
            // The singleton is set before the component is added, and IsServer stays true so the
            // host-only flood limit applies to most tests.
            NetworkManager.Singleton = new NetworkManager { IsServer = true, LocalClientId = 0 };
            var host = new GameObject();
            host.AddComponent<Plugin>();
            voice = new VoiceReceiver();
            host.SendMessage("Update");
        }

        // A length-prefixed string of n 'a' characters, in hex.
        private static string Name(int n)
        {
            // Worked example: Name(3) gives "0004" followed by "616161", three bytes of 'a' after
            // a two-byte value of 4.
            return (n + 1).ToString("x4") + string.Concat(Enumerable.Repeat("61", n));
        }

        // Hands a packet, in hex, to a handler: as a named message behind its little-endian length,
        // or the declared one, else to the raw handler. Returns the log when dropped, null when delivered.
        private static string Send(ulong sender, string hex, bool named = true, uint? declared = null)
        {
            byte[] packet = Convert.FromHexString(hex.Replace(" ", ""));
            // The declared override lets a test send a length that disagrees with the real byte
            // count.
            byte[] message = named
                ? BitConverter.GetBytes(declared ?? (uint)packet.Length).Concat(packet).ToArray()
                : packet;
            var reader = new FastBufferReader(message);
            var log = new StringWriter();
            TextWriter console = Console.Out;
            // Output is captured only around the handler call and is always restored in finally,
            // even if the handler throws. Another test's output therefore never mixes into this
            // log.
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
            // A dropped packet that was already logged comes back as an empty string, not null.
            return voice.Received == null ? log.ToString() : null;
        }

        [Fact]
        public void StartDropsLongNameAndDeliversGoodHandshake()
        {
            Assert.Contains("Dropped packet from 100: name is 70 characters (limit 64)",
                Send(100, "8bc7 04 " + Codec + Name(70)));
            Assert.Null(Send(100, Handshake));
            // Handshake has 17 bytes (2+1+1+4+4+2+3), and that count also appears in the example's
            // and NamedLength's expected messages.
            Assert.Equal(17, voice.Received.Length);
        }

        // Jobs that need a process of their own: the example patches handlers loaded after Awake,
        // and after destroy it delivers what it dropped before.
        [Fact]
        public void ExamplePatchesLateAndUnpatchesOnDestroy()
        {
            string bad = "named 5 11000000 " + BadCodec;
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var example = Process.Start(start))
            {
                // The same bad packet is sent before and after destroy. The expected output shows
                // it dropped the first time and delivered the second time.
                example.StandardInput.Write(bad + "\ndestroy\n" + bad + "\n");
                example.StandardInput.Close();
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                int loaded = output.IndexOf("plugin loaded");
                // The range check passes only if "plugin loaded" is found and appears before
                // "Patched ". If "Patched " is missing, the upper bound becomes -2 and the
                // assertion fails.
                Assert.InRange(loaded, 0, output.IndexOf("Patched ") - 1);
                Assert.Contains("Dropped packet from 5: unknown codec 2\ndropped\ndelivered 17 bytes\n", output);
            }
        }

        public static TheoryData<ulong, string, string> Rules()
        {
            // Every row uses sender 300. Because each reason is logged only once per sender, the
            // expected reasons must stay different from each other.
            string state = "8bc7 01 00000001 " + Name(3) + " 0000 " + Codec;
            return new TheoryData<ulong, string, string>
            {
                { 300, state + "0001" + Name(4), null },
                { 300, "8bc7 07 00000001 01 0002 0003 8bc7 02", null },
                { 300, "8bc7 09 00000001 00 0000 " + Name(4), null },
                { 300, "8bc7 01 00000001 " + Name(65) + " 0000 " + Codec + "0000", "name is 65 characters (limit 64)" },
                { 300, "8bc7 04 " + Codec + "0000", "name is null" },
                { 300, BadCodec, "unknown codec 2" },
                { 300, "8bc7 04 01 00000000 0000bb80 0000", "frame size 0 (limit 5760)" },
                { 300, "8bc7 04 01 00001681 0000bb80 0000", "frame size 5761 (limit 5760)" },
                { 300, "8bc7 04 01 000003c0 0000ac44 0000", "sample rate 44100" },
                { 300, state + "0021", "33 rooms (limit 32)" },
                { 300, state + "0001" + Name(129), "room name is 129 characters" },
                { 300, "8bc7 09 00000001 00 0000 " + Name(130), "room name is 130 characters" },
                { 300, "8bc7 07 00000001 41", "65 relay targets (limit 64)" },
                { 300, "8bc7 08 00000001 00 0003 8bc7 05", "packet type 5 not allowed inside a relay" },
                { 300, "8bc7 04 01 000003c0", "malformed packet" },
                { 300, "1234 04 02 000003c0 0000bb80 0000", null },
                { 300, "8bc7 07 00000001 00 0003 1234 05", null },
                { 0, BadCodec, null }
            };
        }

        [Theory]
        [MemberData(nameof(Rules))]
        public void PacketRules(ulong sender, string hex, string reason)
        {
            string log = Send(sender, hex);
            if (reason == null) Assert.Null(log);
            else Assert.Contains("Dropped packet from " + sender + ": " + reason, log);
        }

        [Fact]
        public void NamedLengthIsCheckedAndRawHandlerTakesTheRest()
        {
            Assert.Contains("Dropped packet from 400: fake length: declared 18, actual 17", Send(400, Handshake, declared: 18));
            Assert.Contains("Dropped packet from 401: unknown codec 2", Send(401, BadCodec, named: false));
            Assert.Null(Send(401, Handshake, named: false));
        }

        [Fact]
        public void FloodLimitCountsPerSenderOnTheHostOnly()
        {
            // The first 200 packets from one sender pass, the 201st is dropped, and a different
            // sender is not affected.
            for (int i = 0; i < 200; i++) Assert.Null(Send(500, Handshake));
            Assert.Contains("Dropped packet from 500: packet flood (over 200/s)", Send(500, Handshake));
            Assert.Null(Send(501, Handshake));
            NetworkManager.Singleton.IsServer = false;
            try
            {
                // When IsServer is false, 201 packets in a row all pass. The finally block
                // restores IsServer for later tests.
                for (int i = 0; i < 201; i++) Assert.Null(Send(502, Handshake));
            }
            finally
            {
                NetworkManager.Singleton.IsServer = true;
            }
        }

        [Fact]
        public void EachSenderAndReasonIsLoggedOnce()
        {
            Assert.Contains("Dropped packet from 600: unknown codec 2", Send(600, BadCodec));
            // The second identical drop produces no log, so Send returns "" rather than null.
            Assert.Equal("", Send(600, BadCodec));
            Assert.Contains("Dropped packet from 601: unknown codec 2", Send(601, BadCodec));
        }
    }
}
