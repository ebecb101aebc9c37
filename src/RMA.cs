using System;
using System.Collections.Generic;
using System.Linq;
using Sensus;

namespace OBLAREN
{
    /// <summary>
    /// Represents a RMA record with its associated object model
    /// </summary>
    class RMA
    {


        #region Private Element Offsets
        /// <summary>
        /// Written as bit position/8 to give byte offsets, e.g. 192/8 = 24.
        /// </summary>
        private const int RMAMapRevOffset = (0 / 8);
        private const int RMAStorageSizeOffset = (8 / 8);
        private const int RMASpareOffset = (16 / 8);
        private const int NumOfResetsOffset = (32 / 8);
        private const int NumOfWDResetsOffset = (48 / 8);
        /// <summary>
        /// ResetReasons is 8 ushorts, from byte 8 to byte 24. ResetTime is 8 uints, from byte 24 to
        /// byte 56 (448/8), where RMAUpdateTime starts.
        /// </summary>
        private const int ResetReasonsOffset = (64 / 8);
        private const int ResetTimeOffset = (192 / 8);
        private const int RMAUpdateTimeOffset = (448 / 8);
        private const int SecondsBatActiveOffset = (480 / 8);
        private const int SecondsInstallationOffset = (512 / 8);
        private const int VolumeReadingOffset = (544 / 8);
        private const int LifeTimeTotalizerOffset = (576 / 8);
        private const int SecondsTestTotalizerActiveOffset = (640 / 8);
        private const int PreDefAlarmInfoOffset = (672 / 8);
        private const int UserDefAlarmInfoOffset = 736 / 8;
        private const int AdapterFactoryIDOffset = 816 / 8;
        private const int AdapterFWVersionOffset = 920 / 8;

        #endregion

        #region Private Element Sizes
        private const int RMAMapRevSize = 1;
        private const int RMAStorageSizeSize = 1;
        private const int RMASpareSize = 2;
        private const int NumOfResetsSize = 2;
        private const int NumOfWDResetsSize = 2;
        private const int ResetReasonsSize = 2;
        private const int ResetTimeSize = 4;
        private const int RMAUpdateTimeSize = 4;
        private const int SecondsBatActiveSize = 4;
        private const int SecondsInstallationSize = 4;
        private const int VolumeReadingSize = 4;
        private const int LifeTimeTotalizerSize = 8;
        private const int SecondsTestTotalizerActiveSize = 4;
        private const int PreDefAlarmInfoSize = 8;
        private const int UserDefAlarmInfoSize = 10;
        /// <summary>
        /// Only 12 bytes carry characters. The padding byte is cut by Trim('\0').
        /// </summary>
        private const int AdapterFactoryIDSize = 13;//12 data +1 padding
        private const int AdapterFWVersionSize = 2;
        /// <summary>
        /// Used as the element count for both ResetReasons and ResetTime.
        /// </summary>
        private const int NumOfResetReasons = 8;



        #endregion


        /// <summary>
        /// Initialize a RMA from an array of raw bytes
        /// </summary>
        /// <param name="rawBytes"></param>
        public RMA(byte[] rawBytes)
        {
            RawData = rawBytes;
        }

        /// <summary>
        /// Raw data of the RMA
        /// </summary>
        public byte[] RawData
        {
            get;
            private set;
        }
        #region Properties
        /// <summary>
        /// RMA map revision
        /// </summary>
        public byte RMAMapRev
        {
            // Read and ReadMany take bit positions and bit widths, hence the *8.
            get { return RawData.Read<byte>(RMAMapRevOffset * 8, RMAMapRevSize * 8); }
        }
        /// <summary>
        /// RMA storage size
        /// </summary>
        public byte RMAStorageSize
        {
            get { return RawData.Read<byte>(RMAStorageSizeOffset * 8, RMAStorageSizeSize * 8); }
        }
        /// <summary>
        /// RMA spare values
        /// </summary>
        public ushort Spare
        {
            get { return RawData.Read<ushort>(RMASpareOffset * 8, RMASpareSize * 8); }
        }

        /// <summary>
        /// Number of Resets
        /// </summary>
        public ushort NumOfResets
        {
            get { return RawData.Read<ushort>(NumOfResetsOffset * 8, NumOfResetsSize * 8); }
        }

        /// <summary>
        /// Number of WatchDog Resets
        /// </summary>
        public ushort NumOfWDResets
        {
            get { return RawData.Read<ushort>(NumOfWDResetsOffset * 8, NumOfWDResetsSize * 8); }
        }

        /// <summary>
        /// 8 uint16_t array of Reset reasons
        /// </summary>
        public IEnumerable<ushort> ResetReasons
        {
            get { return RawData.ReadMany<ushort>(ResetReasonsOffset * 8, (ResetReasonsSize * 8), NumOfResetReasons); }
        }

        /// <summary>
        /// Reset time of each resets
        /// </summary>
        public IEnumerable<uint> ResetTime
        {
            get { return RawData.ReadMany<uint>(ResetTimeOffset * 8, (ResetTimeSize * 8), NumOfResetReasons); }
        }

        /// <summary>
        /// RMA map Last Updated time
        /// </summary>
        public uint RMAUpdateTime
        {
            get { return RawData.Read<uint>(RMAUpdateTimeOffset * 8, RMAUpdateTimeSize * 8); }
        }

        /// <summary>
        /// RMA Module Seconds Battery Active
        /// </summary>
        public uint SecondsBatActive
        {
            get { return RawData.Read<uint>(SecondsBatActiveOffset * 8, SecondsBatActiveSize * 8); }
        }

        /// <summary>
        /// RMA Module Seconds Installation
        /// </summary>
        public uint SecondsInstallation
        {
            get { return RawData.Read<uint>(SecondsInstallationOffset * 8, SecondsInstallationSize * 8); }
        }

        /// <summary>
        /// RMA Module Volume_ Reading
        /// </summary>
        public uint VolumeReading
        {
            get { return RawData.Read<uint>(VolumeReadingOffset * 8, VolumeReadingSize * 8); }
        }

        /// <summary>
        /// RMA Module Life Time Totalizer
        /// </summary>
        public ulong LifeTimeTotalizer
        {
            get { return RawData.Read<ulong>(LifeTimeTotalizerOffset * 8, LifeTimeTotalizerSize * 8); }
        }

        /// <summary>
        /// RMA Seconds Test Totalizer
        /// </summary>
        public uint SecondsTestTotalizerActive
        {
            get { return RawData.Read<uint>(SecondsTestTotalizerActiveOffset * 8, SecondsTestTotalizerActiveSize * 8); }
        }

        /// <summary>
        /// RMA Module Predefined Alarm
        /// </summary>
        public RMAPreDefinedAlarms PreDefAlarmsInfo
        {
            get { return new RMAPreDefinedAlarms(RawData.Read<ulong>(PreDefAlarmInfoOffset * 8, PreDefAlarmInfoSize * 8)); }
        }

        /// <summary>
        /// RMA Module Predefined Alarm
        /// </summary>
        public ulong PreDefAlarmsInfo_Raw
        {
            get { return RawData.Read<ulong>(PreDefAlarmInfoOffset * 8, PreDefAlarmInfoSize * 8); }
        }

        /// <summary>
        /// RMA Module User Defined Alarm
        /// </summary>
        public RMAUserDefinedAlarms UserDefAlarmsInfo
        {
            get { return new RMAUserDefinedAlarms(RawData.ReadMany<byte>(UserDefAlarmInfoOffset * 8, sizeof(byte) * 8, UserDefAlarmInfoSize)); }
        }
        /// <summary>
        /// RMA Module User Defined Alarm
        /// </summary>
        public IEnumerable<byte> UserDefAlarmsInfo_Raw
        {
            get { return RawData.ReadMany<byte>(UserDefAlarmInfoOffset * 8, sizeof(byte) * 8, UserDefAlarmInfoSize); }
        }

        /// <summary>
        /// Adapter Factory ID
        /// </summary>
        public string AdapterFactoryID
        {
            get { return RawData.ReadMany<byte>(AdapterFactoryIDOffset * 8, sizeof(byte) * 8, AdapterFactoryIDSize).ToASCIIString().Trim('\0'); }// 13 characters for the "NA-01A13100404" plus terminator, but does not account for the NULL terminator when decoding raw to string in read function
        }
        /// <summary>
        /// Adapter Factory ID
        /// </summary>
        public IEnumerable<byte> AdapterFactoryID_Raw
        {
            get { return RawData.ReadMany<byte>(AdapterFactoryIDOffset * 8, sizeof(byte) * 8, AdapterFactoryIDSize); }// 13 characters for the "NA-01A13100404" plus terminator, but does not account for the NULL terminator when decoding raw to string in read function
        }

        /// <summary>
        /// Adapter FW Version
        /// </summary>
        public string AdapterFWVersion
        {
            get
            {
                var bytes = RawData.ReadMany<byte>(AdapterFWVersionOffset * 8, sizeof(byte) * 8, AdapterFWVersionSize); // little endian 16b, return as rabbit byte swapped
                // Byte 0 is the build. In byte 1, bit 7 selects 'B' or 'R', bits 6-4 are the major
                // and bits 3-0 the minor. Bytes {0x05,0x92} give "B1.2.05".
                int build = bytes.ToArray()[0];
                int bootversion = (bytes.ToArray()[1] & 0x80) >> 7;
                int major = (bytes.ToArray()[1] & 0x70) >> 4;
                int minor = (bytes.ToArray()[1] & 0x0f);


                return ((bootversion == 1) ? 'B' : 'R') + major.ToString("X") + "." + minor.ToString("X") + "." + build.ToString("X2");
            }
        }
        /// <summary>
        /// Adapter FW Version
        /// </summary>
        public IEnumerable<byte> AdapterFWVersion_Raw
        {
            get { return RawData.ReadMany<byte>(AdapterFWVersionOffset * 8, sizeof(byte) * 8, AdapterFWVersionSize); }
        }
        #endregion

    }
}
