/*
 * Wraps a raw meter-read record and exposes four fixed byte fields as sequences read through
 * ReadMany: a 6-byte identifier at offset 0, a 20-byte volume at 6, a 7-byte unit at 26 and a
 * 20-byte date/time at 33, so the fields span 53 bytes.
 */
using Sensus;
using System;
using System.Collections;
using System.Collections.Generic;

namespace OBLAREN
{
    public class MeterReadRecord
    {

        public MeterReadRecord(byte[] rawBytes)
        {
            RawData = rawBytes;
        }

        const int MeterReadIdentifierOffset = 0; // first byte in record
        const int VolumeOffset = 6 * sizeof(byte);
        const int UnitOffset = VolumeOffset + 20 * sizeof(byte);
        /// <summary>
        /// Each offset is the previous offset plus the previous field size: 6 + 20 = 26 for the
        /// unit and 26 + 7 = 33 for the date/time. The getters multiply offsets by 8 and pass an
        /// 8-bit element width.
        /// </summary>
        const int DateTimeOffset = UnitOffset + 7 * sizeof(byte);

        const int MeterReadIdentifierSize = 6; // length in bytes
        const int VolumeSize = 20; // 20 bytes
        const int UnitSize = 7;
        const int DateTimeSize = 20; // 20 bytes

        public byte[] RawData { get; private set; }


        public IEnumerable<byte> MeterReadIdentifier
        {
            get
            {
                return RawData.ReadMany<byte>(MeterReadIdentifierOffset * 8, sizeof(byte) * 8, MeterReadIdentifierSize);
            }
        }

        public IEnumerable<byte> Volume
        {
            get
            {
                return RawData.ReadMany<byte>(VolumeOffset * 8, sizeof(byte) * 8, VolumeSize);
            }
        }

        public IEnumerable<byte> Unit
        {
            get
            {
                return RawData.ReadMany<byte>(UnitOffset * 8, sizeof(byte) * 8, UnitSize);
            }
        }

        public IEnumerable<byte> DateTime
        {
            get
            {
                return RawData.ReadMany<byte>(DateTimeOffset * 8, sizeof(byte) * 8, DateTimeSize);
            }
        }

    }
}
