using Sensus;
using System;
using System.Collections.Generic;

namespace OBLAREN
{
    public class ChecksumRecord
    {

        public ChecksumRecord(byte[] rawBytes)
        {
            RawData = rawBytes;
        }

        const int ChecksumIdentifierSize = 6; // "CRC" identifier, length in bytes
        const int ChecksumOffset = ChecksumIdentifierSize * sizeof(byte);
        const int ChecksumSize = 4; // 4 ASCII hex digits

        public byte[] RawData { get; private set; }

        public IEnumerable<byte> ChecksumString
        {
            get
            {
                return RawData.ReadMany<byte>(ChecksumOffset * 8, sizeof(byte) * 8, ChecksumSize);
            }
        }

        /// <summary>
        /// The checksum digits read as hex; digits that are not hex throw.
        /// </summary>
        public ushort ChecksumValue
        {
            get
            {
                return Convert.ToUInt16(ChecksumString.ToASCIIString(), 16);
            }
        }

    }
}
