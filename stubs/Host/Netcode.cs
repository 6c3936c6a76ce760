// Stand-in for Unity's Netcode for GameObjects: only the members that the plugin and the example
// host use. The host sets the singleton up as the game would when it starts a session.
using System;

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public static NetworkManager Singleton { get; set; }

        public ulong LocalClientId { get; set; }

        public bool IsServer { get; set; }
    }

    // A class, so that copies of a reader share one position, as the real reader's copies do.
    public class FastBufferReader
    {
        private readonly byte[] buffer;

        public FastBufferReader(byte[] data)
        {
            buffer = data;
        }

        public int Position { get; private set; }

        public int Length { get { return buffer.Length; } }

        public void Seek(int bytePosition)
        {
            Position = bytePosition;
        }

        public void ReadByteSafe(out byte value)
        {
            Need(1);
            value = buffer[Position++];
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Need(size);
            Buffer.BlockCopy(buffer, Position, value, offset, size);
            Position += size;
        }

        private void Need(int size)
        {
            if (size < 0 || Length - Position < size)
                throw new OverflowException("Reading " + size + " bytes at " + Position + " passes the end (" + Length + ")");
        }
    }
}
