// Stand-in for the receive side of Dissonance's Netcode integration, a paid asset not to be had here.
// It lives in its own assembly, which a game may load after its plugins.
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Unity.Netcode;

namespace Dissonance.Integrations.Unity_NFGO
{
    public class VoiceReceiver
    {
        // The last packet a handler read, where Dissonance would go on to decode it.
        public byte[] Received;

        // A named message carries a 4-byte little-endian length, then that many bytes. Not inlined,
        // so that a patch applies wherever it is called from.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NamedMessageHandler(ulong sender, FastBufferReader reader)
        {
            var length = new byte[4];
            reader.ReadBytesSafe(ref length, 4);
            Received = Read(reader, BinaryPrimitives.ReadInt32LittleEndian(length));
        }

        // The rest of the reader is the packet.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceivePacket(ushort sender, FastBufferReader reader)
        {
            Received = Read(reader, reader.Length - reader.Position);
        }

        private static byte[] Read(FastBufferReader reader, int size)
        {
            var packet = new byte[size];
            reader.ReadBytesSafe(ref packet, size);
            return packet;
        }
    }
}
