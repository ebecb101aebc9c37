/*
 * Runs each NFCReader job through the FEIG reader name and an OMNIKEY reader name with the same
 * expected values, so both reader paths must decode the tag alike. Every test writes the tag
 * through Connect or Tag.Write before opening a reader, so no tag content carries over from
 * another test. Test parallelization is turned off for the assembly because all tests share the
 * one tag and reader environment, and HidTests changes PCSC_READERS while it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sensus.Protocols.FlexNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBLAREN.Tests
{
    /// <summary>
    /// One test a job of NFCReader, on a FEIG USB reader and on an OMNIKEY reader over PC/SC.
    /// </summary>
    public class JobTests
    {
        public const string Feig = "FEIG 101";
        public const string Omnikey = "OMNIKEY 5022 CL 0";
        public const string OtherOmnikey = "OMNIKEY 5022 CL 1";

        /// <summary>
        /// Writes the tag with the given NDEF and RMA contents, passing the other defaults straight
        /// to Tag.Write, and fails the test unless connect-and-inventory returns 0, so callers
        /// start with a found tag.
        /// </summary>
        public static NFCReader Connect(string readername, byte[] ndef = null, byte[] rma = null, byte capability = 0xE1, bool endMarker = true)
        {
            Tag.Write(ndef, rma, capability, endMarker);
            NFCReader reader = new NFCReader(readername);
            Assert.Equal(0, reader.ConnectReaderDoInventory());
            return reader;
        }

        [Fact]
        public void ListsReaders()
        {
            // The static list holds only the PC/SC readers, while an instance named after the FEIG
            // reader lists just that reader.
            Assert.Equal(new List<string> { Omnikey, OtherOmnikey }, NFCReader.GetAvailableReaders());
            Assert.Equal(new List<string> { Omnikey, OtherOmnikey }, new NFCReader(Omnikey).AvailableReaders);
            Assert.Equal(new List<string> { Feig }, new NFCReader(Feig).AvailableReaders);
        }

        [Theory]
        [InlineData(Feig)]
        [InlineData(Omnikey)]
        public void ConnectsAndFindsTheTag(string readername)
        {
            NFCReader reader = Connect(readername);
            Assert.True(reader.IsConnected());
            Assert.Equal(Tag.Uid, reader.TagSerialNumber);

            // A second instance on the same reader connects and inventories while the first is
            // still connected.
            NFCReader second = new NFCReader(readername);
            Assert.Equal(0, second.ConnectReader());
            Assert.Equal(0, second.Inventory());
            Assert.Equal(Tag.Uid, second.TagSerialNumber);
        }

        [Theory]
        [InlineData(Feig)]
        [InlineData(Omnikey)]
        public void DisconnectsReleasesAndConnectsAgain(string readername)
        {
            NFCReader reader = Connect(readername);
            Assert.Equal(0, reader.DisconnectReader());
            Assert.False(reader.IsConnected());
            // Once disconnected, a raw NDEF read gives null instead of throwing.
            Assert.Null(reader.Read_Ndef_RawData());

            Assert.Equal(0, reader.ConnectReaderDoInventory());
            Assert.Equal("PDR001", reader.Read_Ndef_Product_Details_Identifier());
            // ReleaseReader, like DisconnectReader, leaves the instance able to connect again; the
            // RMA read afterwards shows it fully usable.
            Assert.Equal(0, reader.ReleaseReader());
            Assert.False(reader.IsConnected());

            Assert.Equal(0, reader.ConnectReaderDoInventory());
            Assert.Equal(Tag.Uid, reader.TagSerialNumber);
            Assert.Equal(123456u, reader.Read_RMA_VolumeReading(false, ""));
        }

        [Theory]
        [InlineData(Feig)]
        [InlineData(Omnikey)]
        public void ReadsProductDetails(string readername)
        {
            NFCReader reader = Connect(readername);
            Assert.Equal(NdefRecord.SensusNdefRecordType.ProductDetailsRecord, reader.Read_Product_Details_Record().RecordType);
            Assert.Equal(Tag.ProductDetails, reader.Read_Product_Details_Record().Payload.GetRawData());
            Assert.Equal("PDR001", reader.Read_Ndef_Product_Details_Identifier());
            // Fixed-width text fields keep their NUL padding: the type is six characters ending in
            // one NUL and the version is padded to 11, while the ID fields are compared only after
            // trimming.
            Assert.Equal("NA2W1\0", reader.Read_Ndef_Product_Type());
            Assert.Equal("HW 2.1".PadRight(11, '\0'), reader.Read_Ndef_Product_Type_Version());
            Assert.Equal("ID1-METER", reader.Read_Ndef_ID1().TrimEnd('\0'));
            Assert.Equal("ID2-SITE", reader.Read_Ndef_ID2().TrimEnd('\0'));
            Assert.Equal("ID3-ROUTE", reader.Read_Ndef_ID3().TrimEnd('\0'));
            Assert.Equal("ID4-ACCOUNT", reader.Read_Ndef_ID4().TrimEnd('\0'));
            Assert.Equal("BRD-0042", reader.Read_Ndef_BoardID());
            Assert.Equal("VAR-0007", reader.Read_Ndef_VariantID());
        }

        [Theory]
        [InlineData(Feig)]
        [InlineData(Omnikey)]
        public void ReadsMeterRead(string readername)
        {
            NFCReader reader = Connect(readername);
            Assert.Equal(Tag.MeterRead, reader.Read_Meter_Read_Record().Payload.GetRawData());
            Assert.Equal("WR0001", reader.Read_Ndef_Meter_Read_Identifier());
            Assert.Equal("00012345.678", reader.Read_Ndef_Meter_Volume().TrimEnd('\0'));
            Assert.Equal("m3", reader.Read_Ndef_Meter_Unit().TrimEnd('\0'));
            Assert.Equal("2026-12-14T10:30:00Z", reader.Read_Ndef_Meter_DateTime());
        }

        [Theory]
        [InlineData(Feig)]
        [InlineData(Omnikey)]
        public void ReadsChecksum(string readername)
        {
            NFCReader reader = Connect(readername);
            Assert.Equal("1A2B", reader.Read_Ndef_ChecksumString());
            // The same four hex digits parsed as a number: 0x1A2B is 6699.
            Assert.Equal(0x1A2B, reader.Read_Parse_Ndef_Checksum());
        }

        [Theory]
        [InlineData(Feig)]
        [InlineData(Omnikey)]
        public void ReadsRawNdefAndRecords(string readername)
        {
            NFCReader reader = Connect(readername);
            Assert.Equal(Tag.DefaultMessage, reader.Read_Ndef_RawData());
            // The default message has exactly three records, in this order.
            Assert.Equal(new[] { NdefRecord.SensusNdefRecordType.ProductDetailsRecord, NdefRecord.SensusNdefRecordType.MeterReadRecord, NdefRecord.SensusNdefRecordType.CRCRecord },
                reader.Read_Ndef_Records().Select(r => r.RecordType));

            // A long record gives its length most significant byte first; a record that is not
            // text, and a text shorter than an identifier, leave the other records readable.
            byte[] longChecksum = Tag.Concat(new byte[] { 0x01, 1, 0, 0, 0, (byte)(Tag.Checksum.Length + 3), (byte)'T', 2, (byte)'e', (byte)'n' }, Tag.Checksum);
            // Header 0x11 marks a short record of well-known type with type length 1 and payload
            // length 2; its type 'U' makes it the only one of the four records that is not text.
            byte[] uri = { 0x11, 1, 2, (byte)'U', 0, (byte)'x' };
            // The records are product details, the long checksum, the URI record, and a
            // Tag.Message record with the one-byte payload 'W'.
            reader = Connect(readername, Tag.Concat(Tag.Message(Tag.ProductDetails), longChecksum, uri, Tag.Message(new byte[] { (byte)'W' })));
            Assert.Equal(new[] { true, true, false, true }, reader.Read_Ndef_Records().Select(r => r.Is_Text_Record));
            // Both reads still succeed with the non-text and short records in the message.
            Assert.Equal("1A2B", reader.Read_Ndef_ChecksumString());
            Assert.Equal("PDR001", reader.Read_Ndef_Product_Details_Identifier());
        }

        [Theory]
        [InlineData(Feig)]
        [InlineData(Omnikey)]
        public void ReadsRmaCountersAndTimes(string readername)
        {
            NFCReader reader = Connect(readername);
            Assert.Equal(Tag.Rma(), reader.Read_RMA_RawData(false, ""));
            Assert.Equal(3, reader.Read_RMA_MapRev(false, ""));
            Assert.Equal(120, reader.Read_RMA_StorageSize(false, ""));
            Assert.Equal(0x1234, reader.Read_RMA_Spare(false, ""));
            Assert.Equal(5, reader.Read_RMA_NumOfResets(false, ""));
            Assert.Equal(2, reader.Read_RMA_NumOfWDResets(false, ""));
            Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 6, 7, 8 }, reader.Read_RMA_ResetReasons(false, ""));
            Assert.Equal(Enumerable.Range(0, 8).Select(i => 1700000000u + (uint)i), reader.Read_RMA_ResetTime(false, ""));
            Assert.Equal(1765700000u, reader.Read_RMA_UpdateTime(false, ""));
            Assert.Equal(31536000u, reader.Read_RMA_SecondsBatActive(false, ""));
            Assert.Equal(25000000u, reader.Read_RMA_SecondsInstallation(false, ""));
            Assert.Equal(123456u, reader.Read_RMA_VolumeReading(false, ""));
            // The lifetime totalizer, 9876543210, exceeds the 32-bit maximum of 4294967295, so it
            // is compared as a ulong.
            Assert.Equal(9876543210ul, reader.Read_RMA_LifeTimeTotalizer(false, ""));
            Assert.Equal(3600u, reader.Read_RMA_SecondsTestTotalizerActive(false, ""));

            // An RMA area from block 120 whose length runs past the tag's last block fails to read.
            byte[] rma = new byte[228];
            rma[224] = 3;
            rma[225] = 120;
            Tag.Write(rma: rma);
            // Connect and inventory still return 0; only the RMA read fails, giving null rather
            // than part of the area.
            NFCReader pastEnd = new NFCReader(readername, 120, 127);
            Assert.Equal(0, pastEnd.ConnectReaderDoInventory());
            Assert.Null(pastEnd.Read_RMA_RawData(false, ""));
        }

        [Theory]
        [InlineData(Feig)]
        [InlineData(Omnikey)]
        public void ReadsRmaAlarms(string readername)
        {
            NFCReader reader = Connect(readername);
            // 0x800 sets only bit 11, so the two-bit code in bits 10 and 11 is 2, which is Alarmed
            // in AlarmStateVectorEntry's order; the next line reads it as the magnetic tamper
            // state.
            Assert.Equal(0x800ul, reader.Read_RMA_PreDefAlarmInfo_Raw(false, ""));
            Assert.Equal(AlarmStateVectorEntry.Alarmed, reader.Read_RMA_PreDefAlarmInfo(false, "").PreDef_Alarm_MagneticTamper);
            Assert.Equal(new byte[] { 0x02, 0, 0, 0, 0x31, 0x6F, 1, 0, 2, 3 }, reader.Read_RMA_UserDefAlarmInfo_Raw(false, ""));
            RMAUserDefinedAlarms user = reader.Read_RMA_UserDefAlarmInfo(false, "");
            // OverThreshold is code 1 in SmartAlarmType's four-bit order.
            Assert.Equal(SmartAlarmType.OverThreshold, user.User_Defined_Alarm_Slot_0_Defintion);
            Assert.True(user.User_Defined_Alarm_Slot_0_State);
        }

        [Theory]
        [InlineData(Feig)]
        [InlineData(Omnikey)]
        public void ReadsRmaAdapterIdentity(string readername)
        {
            NFCReader reader = Connect(readername);
            Assert.Equal("NA-01A1310040", reader.Read_RMA_AdapterFactoryID(false, ""));
            // The raw factory ID equals Tag.Field of the same text with width 13.
            Assert.Equal(Tag.Field("NA-01A1310040", 13), reader.Read_RMA_AdapterFactoryID_Raw(false, ""));
            Assert.Equal("B1.2.05", reader.Read_RMA_AdapterFWVersion(false, ""));
            // These two raw bytes give the firmware version string checked above.
            Assert.Equal(new byte[] { 0x05, 0x92 }, reader.Read_RMA_AdapterFWVersion_Raw(false, ""));
        }

        [Theory]
        [InlineData(Feig)]
        [InlineData(Omnikey)]
        public void PresentsThePassword(string readername)
        {
            NFCReader reader = Connect(readername);
            Assert.Equal(Tag.Rma(), reader.Read_RMA_RawData(true, Tag.Password));
            Assert.Equal(123456u, reader.Read_RMA_VolumeReading(true, Tag.Password));
            // A password differing only in its last digit, and an empty password on a protected
            // read, both give null rather than an exception.
            Assert.Null(reader.Read_RMA_RawData(true, "1122334455667789"));
            Assert.Null(reader.Read_RMA_AdapterFactoryID(true, ""));
        }

        [Theory]
        [InlineData(Feig)]
        [InlineData(Omnikey)]
        public void ExchangesMailboxMessages(string readername)
        {
            NFCReader reader = Connect(readername);
            byte[] ping = Convert.FromHexString("1B009C16000000000000000000000000000000000000000000005F3E");
            // The ping must come back within two seconds as exactly this frame.
            Assert.Equal(ping, reader.SendMailbox_FlexNet_Serial_Ping(TimeSpan.FromSeconds(2)));

            byte[] message = Encoding.ASCII.GetBytes("HELLO METER");
            // With a zero timeout SendMailboxMessage returns null, yet the message is still sent:
            // ReadMailboxMessage then returns the same bytes.
            Assert.Null(reader.SendMailboxMessage(message, TimeSpan.Zero));
            Assert.Equal(message, reader.ReadMailboxMessage(TimeSpan.FromSeconds(2)));
        }

        [Theory]
        [InlineData("FEIG 999", "FEIG 102")]
        [InlineData("OMNIKEY 5022 CL 9", OtherOmnikey)]
        public void SetsTheReaderName(string readername, string other)
        {
            Tag.Write();
            NFCReader reader = new NFCReader(readername);
            Assert.Equal(readername, reader.ReaderName);
            // Setting ReaderName before connecting redirects the instance, so a name that is not
            // attached can be replaced by one that is.
            reader.ReaderName = other;
            Assert.Equal(other, reader.ReaderName);
            Assert.Equal(0, reader.ConnectReaderDoInventory());
            Assert.Equal(Tag.Uid, reader.TagSerialNumber);
        }
    }
}
