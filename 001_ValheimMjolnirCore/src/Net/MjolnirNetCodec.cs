/*
 * Serializes a MjolnirNetMessage into a fixed 139-byte little-endian frame and parses it back.
 * Decode refuses a frame whose length is wrong, whose version differs, or whose kind, hammer
 * identity, state, flags or geometry is out of range. Encode and Decode walk the fields in the
 * same order, and a shared running offset is advanced by each Write/Read helper, so the two field
 * lists must change together. Decode checks header fields as soon as they are read, and it runs
 * the geometry checks only after the whole message is built. Floats travel as their raw bit
 * patterns through FloatBits.
 */
using System;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Net
{
    /// <summary>
    /// Versioned, fixed-width binary framing for <see cref="MjolnirNetMessage"/>.
    ///
    /// Little-endian and fixed layout rather than BinaryFormatter: the transport carries a byte[],
    /// the frame must survive hostile peers and foreign builds, and the prefix must say what
    /// follows it. The version is written first so a mismatched build is refused before any
    /// field is interpreted.
    ///
    /// Kept free of UnityEngine and Valheim. BitConverter and floating point on these targets are
    /// IEEE binary32/64 on every platform the game ships, so the codec is exact across peers.
    /// </summary>
    public static class MjolnirNetCodec
    {
        /// <summary>
        /// The sum follows write order: version 2, kind 1, hammer guid 16, epoch 4, ledger world
        /// uid 8, then sender, owner, sequence and send time at 8 each, state 1, flags 1, position
        /// 12, rotation 16, velocity 12, target 12, activation id 8, ability 1, magnitude 4, detail
        /// 1 and claimant 8, for 139 bytes. A new field needs its width added here and in both
        /// Encode and Decode.
        /// </summary>
        public const int MessageBytes = 2 + 1 + 16 + 4 + 8 + 8 + 8 + 8 + 8 + 1 + 1 + 12 + 16 + 12 + 12 + 8 + 1 + 4 + 1 + 8;

        /// <summary>
        /// Union of the four known flags; Decode refuses a flags byte whose numeric value exceeds
        /// it.
        /// </summary>
        private const MjolnirNetFlags AllFlags = MjolnirNetFlags.Embedded | MjolnirNetFlags.Grounded
                                                | MjolnirNetFlags.PlayerFlight | MjolnirNetFlags.LateJoinReplay;

        /// <summary>
        /// Writes from buffer[0] and returns the bytes written, which is always MessageBytes.
        /// Nothing is validated here, so a message that Decode would refuse, such as one with an
        /// empty hammer id, still encodes.
        /// </summary>
        public static int Encode(in MjolnirNetMessage message, byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            // A larger buffer is accepted, and bytes after offset 139 are left as they were.
            if (buffer.Length < MessageBytes)
            {
                throw new ArgumentException($"Buffer must hold at least {MessageBytes} bytes.", nameof(buffer));
            }

            int offset = 0;
            // Version goes first so Decode can refuse another build after two bytes; value 2 is
            // written as 0x02, 0x00.
            WriteUInt16(buffer, ref offset, message.Version);
            buffer[offset++] = (byte)message.Kind;
            // The guid occupies offsets 3 to 18, followed by the epoch at 19 and the ledger world
            // uid at 23.
            WriteGuid(buffer, ref offset, message.Hammer.HammerId);
            WriteInt32(buffer, ref offset, message.Hammer.Epoch);
            WriteInt64(buffer, ref offset, message.Hammer.LedgerWorldUid);
            WriteInt64(buffer, ref offset, message.SenderPeerId);
            WriteInt64(buffer, ref offset, message.OwnerPeerId);
            WriteInt64(buffer, ref offset, message.Sequence);
            WriteDouble(buffer, ref offset, message.SentAtSeconds);
            buffer[offset++] = (byte)message.State;
            buffer[offset++] = (byte)message.Flags;
            WriteVector(buffer, ref offset, message.Position);
            // Rotation is written as X, Y, Z, W, the same order in which Decode passes the four
            // reads to the NetRotation constructor.
            WriteSingle(buffer, ref offset, message.Rotation.X);
            WriteSingle(buffer, ref offset, message.Rotation.Y);
            WriteSingle(buffer, ref offset, message.Rotation.Z);
            WriteSingle(buffer, ref offset, message.Rotation.W);
            WriteVector(buffer, ref offset, message.Velocity);
            WriteVector(buffer, ref offset, message.Target);
            WriteInt64(buffer, ref offset, message.ActivationId);
            buffer[offset++] = (byte)message.Ability;
            WriteSingle(buffer, ref offset, message.Magnitude);
            buffer[offset++] = message.Detail;
            WriteInt64(buffer, ref offset, message.Claimant);

            return offset;
        }

        /// <summary>
        /// Returns a failure code instead of throwing. The checks run in this order: length bounds,
        /// version, kind, hammer identity, state and flags, then geometry. The first check that
        /// fails decides the reason.
        /// </summary>
        public static NetDecodeResult Decode(byte[] buffer, int length)
        {
            // A length of zero, above MaximumMessageBytes (256) or beyond the array is malformed;
            // this is tested before truncation. Lengths 139 to 256 pass, and any bytes after 139
            // are ignored.
            if (buffer == null || length <= 0 || length > MjolnirNetProtocol.MaximumMessageBytes || length > buffer.Length)
            {
                return NetDecodeResult.Fail(NetDecodeFailure.MalformedLength);
            }
            // Lengths 1 to 138 cannot hold every field; this check is what lets the reads below
            // index the buffer with no further bounds tests.
            if (length < MessageBytes)
            {
                return NetDecodeResult.Fail(NetDecodeFailure.Truncated);
            }

            int offset = 0;
            ushort version = ReadUInt16(buffer, ref offset);
            // Only the exact protocol version passes, so frames from both older and newer builds
            // stop here.
            if (version != MjolnirNetProtocol.Version)
            {
                return NetDecodeResult.Fail(NetDecodeFailure.VersionMismatch);
            }

            byte kindByte = buffer[offset++];
            // Kind must be 1 through 14; 0 or anything larger fails before the rest of the frame
            // is read.
            if (!IsDefinedKind(kindByte))
            {
                return NetDecodeResult.Fail(NetDecodeFailure.FieldOutOfRange);
            }

            Guid hammerId = ReadGuid(buffer, ref offset);
            int epoch = ReadInt32(buffer, ref offset);
            long ledgerWorldUid = ReadInt64(buffer, ref offset);
            // An empty hammer guid or a negative epoch fails; the world uid is not checked.
            if (hammerId == Guid.Empty || epoch < 0)
            {
                return NetDecodeResult.Fail(NetDecodeFailure.FieldOutOfRange);
            }

            long senderPeerId = ReadInt64(buffer, ref offset);
            long ownerPeerId = ReadInt64(buffer, ref offset);
            long sequence = ReadInt64(buffer, ref offset);
            double sentAtSeconds = ReadDouble(buffer, ref offset);
            byte stateByte = buffer[offset++];
            byte flagsByte = buffer[offset++];
            // State must be at most 19. The flags test is a numeric upper bound, not a per-bit
            // mask.
            if (!IsDefinedState(stateByte) || flagsByte > (byte)AllFlags)
            {
                return NetDecodeResult.Fail(NetDecodeFailure.FieldOutOfRange);
            }

            FlightVector position = ReadVector(buffer, ref offset);
            // C# evaluates arguments left to right, so the four reads take X, Y, Z, W in the order
            // Encode wrote them.
            var rotation = new NetRotation(ReadSingle(buffer, ref offset), ReadSingle(buffer, ref offset),
                                           ReadSingle(buffer, ref offset), ReadSingle(buffer, ref offset));
            FlightVector velocity = ReadVector(buffer, ref offset);
            FlightVector target = ReadVector(buffer, ref offset);
            long activationId = ReadInt64(buffer, ref offset);
            byte abilityByte = buffer[offset++];
            float magnitude = ReadSingle(buffer, ref offset);
            byte detail = buffer[offset++];
            long claimant = ReadInt64(buffer, ref offset);

            // Every field has been read, so offset is 139 here; kind and state were range-checked
            // above, before these casts.
            var message = new MjolnirNetMessage(
                version,
                (MjolnirNetMessageKind)kindByte,
                new HammerIdentity(hammerId, epoch, ledgerWorldUid),
                senderPeerId,
                ownerPeerId,
                sequence,
                sentAtSeconds,
                (MjolnirState)stateByte,
                (MjolnirNetFlags)flagsByte,
                position,
                rotation,
                velocity,
                target,
                activationId,
                (MjolnirAbilityCode)abilityByte,
                magnitude,
                detail,
                claimant);

            // Position, velocity, target, magnitude and send time must be finite, and the rotation
            // must pass NetRotation.IsValid. One NaN or infinite component fails the whole frame.
            if (!message.HasFiniteGeometry || !rotation.IsValid)
            {
                return NetDecodeResult.Fail(NetDecodeFailure.NonFiniteGeometry);
            }

            return NetDecodeResult.Ok(message);
        }

        private static bool IsDefinedKind(byte value)
        {
            return value > 0 && value <= 14;
        }

        private static bool IsDefinedState(byte value)
        {
            return value <= 19;
        }

        private static void WriteUInt16(byte[] buffer, ref int offset, ushort value)
        {
            buffer[offset++] = (byte)value;
            buffer[offset++] = (byte)(value >> 8);
        }

        private static ushort ReadUInt16(byte[] buffer, ref int offset)
        {
            var value = (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
            offset += 2;
            return value;
        }

        /// <summary>
        /// The byte casts keep only the low eight bits of each shift, so -1 is written as four 0xFF
        /// bytes.
        /// </summary>
        private static void WriteInt32(byte[] buffer, ref int offset, int value)
        {
            buffer[offset++] = (byte)value;
            buffer[offset++] = (byte)(value >> 8);
            buffer[offset++] = (byte)(value >> 16);
            buffer[offset++] = (byte)(value >> 24);
        }

        private static int ReadInt32(byte[] buffer, ref int offset)
        {
            // The shift by 24 puts the top byte into the sign bit, so four 0xFF bytes read back as
            // -1 without a cast.
            int value = buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
            offset += 4;
            return value;
        }

        private static void WriteInt64(byte[] buffer, ref int offset, long value)
        {
            for (int shift = 0; shift < 64; shift += 8)
            {
                buffer[offset++] = (byte)(value >> shift);
            }
        }

        private static long ReadInt64(byte[] buffer, ref int offset)
        {
            long value = 0;
            for (int index = 0; index < 8; index++)
            {
                // The cast to long comes before the shift because C# masks an int shift count to
                // five bits, so shifting an int by 32 or more would wrap.
                value |= (long)buffer[offset + index] << (index * 8);
            }
            offset += 8;
            return value;
        }

        private static void WriteSingle(byte[] buffer, ref int offset, float value)
        {
            // The float's raw IEEE bits are written as an Int32, so 1.0f travels as 0x3F800000
            // with the low byte 0x00 first.
            WriteInt32(buffer, ref offset, SingleToBits(value));
        }

        private static float ReadSingle(byte[] buffer, ref int offset)
        {
            return BitsToSingle(ReadInt32(buffer, ref offset));
        }

        private static void WriteDouble(byte[] buffer, ref int offset, double value)
        {
            // Doubles go through BitConverter.DoubleToInt64Bits and back, which keeps the exact
            // bit pattern.
            WriteInt64(buffer, ref offset, BitConverter.DoubleToInt64Bits(value));
        }

        private static double ReadDouble(byte[] buffer, ref int offset)
        {
            return BitConverter.Int64BitsToDouble(ReadInt64(buffer, ref offset));
        }

        private static void WriteVector(byte[] buffer, ref int offset, FlightVector value)
        {
            WriteSingle(buffer, ref offset, value.X);
            WriteSingle(buffer, ref offset, value.Y);
            WriteSingle(buffer, ref offset, value.Z);
        }

        private static FlightVector ReadVector(byte[] buffer, ref int offset)
        {
            return new FlightVector(ReadSingle(buffer, ref offset), ReadSingle(buffer, ref offset), ReadSingle(buffer, ref offset));
        }

        private static void WriteGuid(byte[] buffer, ref int offset, Guid value)
        {
            // ToByteArray and the Guid(byte[]) constructor use the same byte layout, so the value
            // round-trips.
            byte[] raw = value.ToByteArray();
            for (int index = 0; index < 16; index++)
            {
                buffer[offset + index] = raw[index];
            }
            offset += 16;
        }

        private static Guid ReadGuid(byte[] buffer, ref int offset)
        {
            var raw = new byte[16];
            for (int index = 0; index < 16; index++)
            {
                raw[index] = buffer[offset + index];
            }
            offset += 16;
            return new Guid(raw);
        }

        /// <summary>
        /// Bit conversion without framework helpers, because Valheim ships an old Mono BCL that
        /// lacks BitConverter.SingleToInt32Bits. Explicit layout reinterprets rather than
        /// converting, so the encoding is exact and round-trips NaN payloads too.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private readonly struct FloatBits
        {
            /// <summary>
            /// bits and value share the same four bytes, so writing one and reading the other
            /// reinterprets the pattern without conversion.
            /// </summary>
            [System.Runtime.InteropServices.FieldOffset(0)]
            private readonly int bits;
            [System.Runtime.InteropServices.FieldOffset(0)]
            private readonly float value;

            internal FloatBits(float value)
            {
                // A struct constructor must assign every field. bits is set first so that the
                // float assigned next overwrites the shared bytes; swapping the two lines would
                // leave value at zero.
                this.bits = 0;
                this.value = value;
            }

            internal FloatBits(int bits)
            {
                // Mirrors the float constructor: the zero float is written first and is then
                // overwritten by bits.
                this.value = 0f;
                this.bits = bits;
            }

            internal int Bits { get { return bits; } }
            internal float Value { get { return value; } }
        }

        private static int SingleToBits(float value)
        {
            return new FloatBits(value).Bits;
        }

        private static float BitsToSingle(int bits)
        {
            return new FloatBits(bits).Value;
        }
    }
}
