// The start: does what the loader and the game do for the plugin, and no more. Reads commands from
// standard input; see README.md.
using System;
using System.Runtime.CompilerServices;
using Dissonance.Integrations.Unity_NFGO;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool client = args.Length > 0 && args[0] == "client";
            NetworkManager.Singleton = new NetworkManager { IsServer = !client, LocalClientId = client ? 1UL : 0UL };
            var host = new GameObject();
            host.AddComponent<Plugin>();
            Console.WriteLine("plugin loaded");
            Run(host);
        }

        // The voice assembly is loaded only when this method is compiled, after the plugin's Awake,
        // as a game may load it after its plugins.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(GameObject host)
        {
            var voice = new VoiceReceiver();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                host.SendMessage("Update");
                string[] words = line.Trim().Split(' ', 3);
                if (words[0] == "destroy")
                {
                    UnityEngine.Object.Destroy(host);
                    continue;
                }
                if (words.Length < 3) continue;

                var reader = new FastBufferReader(Convert.FromHexString(words[2].Replace(" ", "")));
                voice.Received = null;
                if (words[0] == "named") voice.NamedMessageHandler(ulong.Parse(words[1]), reader);
                else if (words[0] == "raw") voice.ReceivePacket(ushort.Parse(words[1]), reader);
                else continue;
                Console.WriteLine(voice.Received != null ? "delivered " + voice.Received.Length + " bytes" : "dropped");
            }
        }
    }
}
