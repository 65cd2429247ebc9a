using System;
using System.Collections.Generic;

namespace Collect
{
    /// <summary>
    /// Layout of one data packet: header, packet number, declared size, payload,
    /// CRC and tail tag.
    /// </summary>
    public static class AccProtocol
    {
        public const uint HeaderTag = 0xFEFEFEFEu;   // 254,254,254,254
        public const uint TailTagNormal = 0x12121212u;
        public const uint TailTagEnd = 0x16161616u;

        public const int SamplesPerPacket = 1024;
        public const int AxisCount = 3;
        /// <summary>
        /// Offsets derive as 12 + 6144 payload = 6156 for the CRC, then 4 CRC + 4 tail = 6164 bytes
        /// per packet.
        /// </summary>
        public const int PayloadOffset = 12;         // 4 magic + 4 packetNumber + 4 size
        /// <summary>
        /// 1024 samples times 3 axes times 2 bytes gives 6144; PayloadShorts is the same span
        /// counted as 3072 shorts.
        /// </summary>
        public const int PayloadBytes = 6144;
        public const int CrcOffset = 6156;
        public const int PacketSize = 6164;
        public const int PayloadShorts = 3072;

        /// <summary>Table-driven CRC-32 over the given range.</summary>
        public static uint Crc32(byte[] buffer, int offset, int length)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < length; i++)
            {
                // Reflected form: the low byte indexes the table and the register shifts right,
                // matching a table built from the reflected polynomial.
                crc = CrcTable[(crc ^ buffer[offset + i]) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFFu;
        }

        /// <summary>CRC lookup table (reflected polynomial 0xEDB88320).</summary>
        private static readonly uint[] CrcTable = BuildCrcTable();

        private const uint CrcPolynomial = 0xEDB88320u;

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int j = 0; j < 8; j++)
                {
                    // Shift right and fold in the polynomial when the dropped bit was set, once
                    // per bit of the index byte.
                    crc = (crc & 1u) != 0 ? CrcPolynomial ^ (crc >> 1) : crc >> 1;
                }
                table[i] = crc;
            }
            return table;
        }
    }

    /// <summary>
    /// One packet: payload samples, header fields, CRC state and tail tag.
    /// </summary>
    public struct AccPacket
    {
        public uint PacketNumber;
        public uint DeclaredSize;
        public uint Crc;
        public uint TailTag;

        /// <summary>
        /// The payload as 16-bit values, in the order the device sends them.
        /// </summary>
        public short[] Samples;

        public bool CrcValid;
        public bool IsLastPacket;

        /// <summary>
        /// Number of samples per axis.
        /// </summary>
        public int FrameCount => Samples == null ? 0 : Samples.Length / AccProtocol.AxisCount;
    }

    /// <summary>
    /// Byte-stream parser that emits complete packets.
    ///
    /// A packet can span reads; bytes before a header, and headers whose tail tag
    /// does not match, are skipped and counted in <see cref="LostBytes"/>.
    /// </summary>
    public sealed class AccPacketParser
    {
        private byte[] _buffer;
        private int _have;

        /// <summary>
        /// Bytes skipped while hunting for a valid packet.
        /// </summary>
        public long LostBytes { get; private set; }

        public AccPacketParser() : this(16 * AccProtocol.PacketSize) { }

        public AccPacketParser(int capacity)
        {
            // The buffer must hold at least two packets, so a smaller requested capacity is raised
            // to that floor.
            if (capacity < 2 * AccProtocol.PacketSize)
            {
                capacity = 2 * AccProtocol.PacketSize;
            }
            _buffer = new byte[capacity];
        }

        public void Reset()
        {
            _have = 0;
            LostBytes = 0;
        }

        public void Feed(byte[] data, int count, List<AccPacket> packets)
        {
            if (data == null || count <= 0)
            {
                return;
            }
            // Growing before the copy lets a single Feed take any count, even one larger than the
            // current buffer.
            EnsureCapacity(_have + count);
            Buffer.BlockCopy(data, 0, _buffer, _have, count);
            _have += count;

            // Nothing is decided until a whole packet's worth of bytes is present, because the
            // tail tag sits at the packet's last 4 bytes.
            while (_have >= AccProtocol.PacketSize)
            {
                if (!IsHeader(_buffer, 0))
                {
                    // Searching starts at 1 because offset 0 is already known not to be a header.
                    int index = FindHeader(_buffer, 1, _have);
                    if (index < 0)
                    {
                        // Keep the last 3 bytes: a header may straddle the next read.
                        int keep = _have < 3 ? _have : 3;
                        // Only bytes proven not to start a header count as lost; the kept tail is
                        // counted later if it also fails.
                        LostBytes += _have - keep;
                        if (keep > 0)
                        {
                            Buffer.BlockCopy(_buffer, _have - keep, _buffer, 0, keep);
                        }
                        _have = keep;
                        return;
                    }
                    LostBytes += index;
                    Buffer.BlockCopy(_buffer, index, _buffer, 0, _have - index);
                    _have -= index;
                    if (_have < AccProtocol.PacketSize)
                    {
                        return;
                    }
                }

                // A header alone is not trusted: four 0xFE bytes can occur inside a payload, so
                // the tail at offset 6160 must also match.
                uint tail = ReadUInt32(_buffer, AccProtocol.PacketSize - 4);
                if (tail != AccProtocol.TailTagNormal && tail != AccProtocol.TailTagEnd)
                {
                    // Not a packet: drop the header and look again.
                    LostBytes += 4;
                    // Dropping only the 4 header bytes, not a whole packet, lets a real header
                    // inside the rejected span still be found.
                    Buffer.BlockCopy(_buffer, 4, _buffer, 0, _have - 4);
                    _have -= 4;
                    continue;
                }

                var packet = new AccPacket();
                packet.PacketNumber = ReadUInt32(_buffer, 4);
                packet.DeclaredSize = ReadUInt32(_buffer, 8);
                packet.Crc = ReadUInt32(_buffer, AccProtocol.CrcOffset);
                packet.TailTag = tail;
                packet.IsLastPacket = tail == AccProtocol.TailTagEnd;
                packet.Samples = new short[AccProtocol.PayloadShorts];
                Buffer.BlockCopy(_buffer, AccProtocol.PayloadOffset, packet.Samples, 0, AccProtocol.PayloadBytes);
                // The CRC covers header, number, size and payload, bytes 0 to 6155; a mismatch is
                // recorded on the packet instead of discarding it.
                packet.CrcValid = AccProtocol.Crc32(_buffer, 0, AccProtocol.CrcOffset) == packet.Crc;
                packets.Add(packet);

                // Remaining bytes are shifted to the front so the next packet always starts at
                // offset 0.
                Buffer.BlockCopy(_buffer, AccProtocol.PacketSize, _buffer, 0, _have - AccProtocol.PacketSize);
                _have -= AccProtocol.PacketSize;
            }
        }

        private void EnsureCapacity(int needed)
        {
            if (needed <= _buffer.Length)
            {
                return;
            }
            int capacity = _buffer.Length;
            while (capacity < needed)
            {
                // Doubling keeps repeated growth amortised; the capacity is at least 2 packets, so
                // it never starts from zero.
                capacity *= 2;
            }
            var larger = new byte[capacity];
            Buffer.BlockCopy(_buffer, 0, larger, 0, _have);
            _buffer = larger;
        }

        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            // Fields are little-endian: bytes 01 00 00 00 read as 1.
            return (uint)(buffer[offset]
                        | (buffer[offset + 1] << 8)
                        | (buffer[offset + 2] << 16)
                        | (buffer[offset + 3] << 24));
        }

        private static bool IsHeader(byte[] buffer, int offset)
        {
            return buffer[offset] == 0xFE
                && buffer[offset + 1] == 0xFE
                && buffer[offset + 2] == 0xFE
                && buffer[offset + 3] == 0xFE;
        }

        /// <summary>Finds a complete header in [start, end), else -1.</summary>
        private static int FindHeader(byte[] buffer, int start, int end)
        {
            for (int i = start; i + 4 <= end; i++)
            {
                if (buffer[i] == 0xFE && buffer[i + 1] == 0xFE
                    && buffer[i + 2] == 0xFE && buffer[i + 3] == 0xFE)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
