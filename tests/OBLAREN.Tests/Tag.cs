/*
 * Builds the simulated tag that the reader tests read and writes it to the file named by
 * ST25DV_TAG. The tag is a 512-byte memory with a capability block and NDEF TLV at the start and a
 * 120-byte RMA record at offset 256, written as hex after the UID and password. Field, Concat and
 * Message compose NFC Forum short text records from fixed-width ASCII fields, and Rma lays out the
 * RMA fields little-endian. Write combines both, with overrides that let a test break one rule at
 * a time; Remove deletes the file so no tag is present.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;

namespace OBLAREN.Tests
{
    /// <summary>
    /// Writes the tag file that ST25DV_TAG names: the NDEF area from block 0, the RMA area from block 64.
    /// </summary>
    static class Tag
    {
        public const string Uid = "E00216000012AB34";
        public const string Password = "1122334455667788";

        /// <summary>
        /// Pads with NUL to size; text longer than size is kept whole, so the field grows instead
        /// of being cut.
        /// </summary>
        public static byte[] Field(string text, int size) => Encoding.ASCII.GetBytes(text.PadRight(size, '\0'));

        /// <summary>
        /// The fields add up to 6+6+11+4×30+8+8 = 159 bytes.
        /// </summary>
        public static byte[] ProductDetails => Concat(Field("PDR001", 6), Field("NA2W1", 6), Field("HW 2.1", 11), Field("ID1-METER", 30),
            Field("ID2-SITE", 30), Field("ID3-ROUTE", 30), Field("ID4-ACCOUNT", 30), Field("BRD-0042", 8), Field("VAR-0007", 8));
        public static byte[] MeterRead => Concat(Field("WR0001", 6), Field("00012345.678", 20), Field("m3", 7), Field("2026-12-14T10:30:00Z", 20));
        public static byte[] Checksum => Concat(Field("CRC001", 6), Field("1A2B", 4));

        public static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        /// <summary>
        /// A short NFC Forum text record, language "en"; the first gets MB, the last ME.
        /// </summary>
        public static byte[] Message(params byte[][] texts) => Concat(texts.Select((text, i) => Concat(
            new byte[] { (byte)(0x11 | (i == 0 ? 0x80 : 0) | (i == texts.Length - 1 ? 0x40 : 0)), 1, (byte)(text.Length + 3), (byte)'T', 2, (byte)'e', (byte)'n' },
            text)).ToArray());

        /// <summary>
        /// The three records total 166+60+17 = 243 bytes, which fits the one-byte length that Write
        /// stores.
        /// </summary>
        public static byte[] DefaultMessage => Message(ProductDetails, MeterRead, Checksum);

        /// <summary>
        /// Fills 120 bytes: little-endian numbers up to offset 92, ten bytes at 92, thirteen ASCII
        /// bytes at 102 and firmware bytes at 115 and 116, with bytes 117 to 119 left zero.
        /// </summary>
        public static byte[] Rma()
        {
            byte[] rma = new byte[120];
            rma[0] = 3;
            // Byte 1 is the record length the reader checks; RuleTests sets it to 3 to hit the
            // below-four rule.
            rma[1] = 120;
            BinaryPrimitives.WriteUInt16LittleEndian(rma.AsSpan(2), 0x1234);
            BinaryPrimitives.WriteUInt16LittleEndian(rma.AsSpan(4), 5);
            BinaryPrimitives.WriteUInt16LittleEndian(rma.AsSpan(6), 2);
            // Eight 16-bit values 1 to 8 fill offsets 8 to 23, and eight 32-bit values fill
            // offsets 24 to 55.
            for (int i = 0; i < 8; i++)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(rma.AsSpan(8 + 2 * i), (ushort)(i + 1));
                BinaryPrimitives.WriteUInt32LittleEndian(rma.AsSpan(24 + 4 * i), 1700000000u + (uint)i);
            }
            BinaryPrimitives.WriteUInt32LittleEndian(rma.AsSpan(56), 1765700000);
            BinaryPrimitives.WriteUInt32LittleEndian(rma.AsSpan(60), 31536000);
            BinaryPrimitives.WriteUInt32LittleEndian(rma.AsSpan(64), 25000000);
            BinaryPrimitives.WriteUInt32LittleEndian(rma.AsSpan(68), 123456);
            BinaryPrimitives.WriteUInt64LittleEndian(rma.AsSpan(72), 9876543210);
            BinaryPrimitives.WriteUInt32LittleEndian(rma.AsSpan(80), 3600);
            // 0x800 sets bit 11, so two-bit slot 5 (bits 10 and 11) holds 2.
            BinaryPrimitives.WriteUInt64LittleEndian(rma.AsSpan(84), 0x800); // Magnetic Tamper alarmed
            new byte[] { 0x02, 0, 0, 0, 0x31, 0x6F, 1, 0, 2, 3 }.CopyTo(rma, 92);
            Field("NA-01A1310040", 13).CopyTo(rma, 102);
            // RuleTests overwrites these two bytes with 0x1A and 0x3C to check the version text.
            rma[115] = 0x05;
            rma[116] = 0x92;
            return rma;
        }

        public static void Write(byte[] ndef = null, byte[] rma = null, byte capability = 0xE1, bool endMarker = true)
        {
            ndef ??= DefaultMessage;
            byte[] memory = new byte[512];
            // 0x03 opens the NDEF TLV and the next byte is its one-byte length, so ndef must stay
            // under 256 bytes; the first byte is the capability value that a test changes to 0xE2.
            new byte[] { capability, 0x40, 0x40, 0x00, 0x03, (byte)ndef.Length }.CopyTo(memory, 0);
            ndef.CopyTo(memory, 6);
            // 0xFE is the terminator TLV; writing 0x00 instead leaves the message unterminated.
            memory[6 + ndef.Length] = endMarker ? (byte)0xFE : (byte)0x00;
            (rma ?? Rma()).CopyTo(memory, 256);
            // Writes three lines: the UID, the password, then the memory as 1024 uppercase hex
            // characters.
            File.WriteAllText(Environment.GetEnvironmentVariable("ST25DV_TAG"), Uid + "\n" + Password + "\n" + Convert.ToHexString(memory) + "\n");
        }

        /// <summary>
        /// With the file gone the reader finds no tag.
        /// </summary>
        public static void Remove() => File.Delete(Environment.GetEnvironmentVariable("ST25DV_TAG"));
    }
}
