/*
 * Checks the parsing and reader rules against tag images that Tag builds. The checks cover NDEF
 * text records told apart by prefix and size, the RMA length and firmware bytes, two-bit and
 * ten-byte alarm decoding, and how the FEIG reader behaves without a tag, a reader or an end
 * marker. Most tests read through JobTests.Connect. The two plug-in tests instead change
 * FEIG_USB_READERS, where appending ;103 makes reader 103 reachable, and poll with Retry until the
 * change shows; the variable is restored afterwards.
 */
using System;
using System.Linq;
using Sensus.Protocols.FlexNet;
using Xunit;

namespace OBLAREN.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: NDEF and RMA parsing, alarms, and the FEIG reader's edges.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void NdefMessageTellsRecordKindsApart()
        {
            NdefMessage message = new NdefMessage(Tag.Message(Tag.Checksum, Tag.MeterRead, Tag.ProductDetails));
            Assert.Equal(new[] { NdefRecord.SensusNdefRecordType.CRCRecord, NdefRecord.SensusNdefRecordType.MeterReadRecord, NdefRecord.SensusNdefRecordType.ProductDetailsRecord },
                message.recordList.Select(r => r.RecordType));
            // Each size is the 7-byte record header plus the text: Checksum is 6+4=10 bytes giving
            // 17, MeterRead 6+20+7+20=53 giving 60, and ProductDetails 159 giving 166.
            Assert.Equal(new[] { 17, 60, 166 }, message.recordList.Select(r => r.RecordSize));
            Assert.All(message.recordList, r => Assert.True(r.Is_Text_Record));
        }

        [Fact]
        public void PayloadLongerThanTheDataIsRejected()
        {
            byte[] record = Tag.Message(Tag.MeterRead);
            // Dropping the last byte leaves the payload-length byte claiming one byte more than is
            // present, and Parse must reject that instead of reading past the end.
            Assert.Throws<ArgumentException>(() => NdefRecord.Parse(record.Take(record.Length - 1).ToArray(), 0));
        }

        [Fact]
        public void NdefReadNeedsCapabilityBlockAndEndMarker()
        {
            // Only the first tag byte changes, from the default 0xE1 to 0xE2, and no raw NDEF data
            // comes back.
            Assert.Null(JobTests.Connect(JobTests.Feig, capability: 0xE2).Read_Ndef_RawData());

            // A 0x00 written where the 0xFE terminator belongs makes the raw read return null, and
            // the volume reader then gives an empty string rather than null.
            NFCReader reader = JobTests.Connect(JobTests.Feig, endMarker: false);
            Assert.Null(reader.Read_Ndef_RawData());
            Assert.Equal("", reader.Read_Ndef_Meter_Volume());
        }

        [Fact]
        public void RmaLengthBelowFourIsRejected()
        {
            byte[] rma = Tag.Rma();
            // Byte 1 holds the RMA length, 120 by default; 3 is below four, so raw data is null
            // and the volume reading falls back to 0.
            rma[1] = 3;
            NFCReader reader = JobTests.Connect(JobTests.Feig, rma: rma);
            Assert.Null(reader.Read_RMA_RawData(false, ""));
            Assert.Equal(0u, reader.Read_RMA_VolumeReading(false, ""));
        }

        [Fact]
        public void PredefinedAlarmsTakeTwoBitsEach()
        {
            // Each alarm takes two bits. The low byte 11_10_01_00 puts 0 (Clear) in slot 0, 1
            // (NotCleared) in slot 1, 2 (Alarmed) in slot 2 and 3 (Error) in slot 3. The term 0b10
            // << 42 puts 2 in slot 21, bits 42-43, and every other slot stays 0.
            RMAPreDefinedAlarms alarms = new RMAPreDefinedAlarms(0b11_10_01_00ul | (0b10ul << 42));
            Assert.Equal(AlarmStateVectorEntry.Clear, alarms.PreDef_Alarm_UpgradeMode);
            Assert.Equal(AlarmStateVectorEntry.NotCleared, alarms.PreDef_Alarm_SevereHardwareFailure);
            Assert.Equal(AlarmStateVectorEntry.Alarmed, alarms.PreDef_Alarm_NVMemoryError);
            Assert.Equal(AlarmStateVectorEntry.Error, alarms.PreDef_Alarm_DeadBattery);
            Assert.Equal(AlarmStateVectorEntry.Alarmed, alarms.PreDef_Alarm_HumiditySensorRead);
            Assert.Equal(AlarmStateVectorEntry.Clear, alarms.PreDef_Alarm_ActuatorFailure);
        }

        [Fact]
        public void UserDefinedAlarmsDecodeSlots()
        {
            RMAUserDefinedAlarms alarms = new RMAUserDefinedAlarms(new byte[] { 0x00, 0x02, 0x00, 0x80, 0x50, 0x4F, 9, 31, 0, 8 });
            Assert.Equal(SmartAlarmType.UnderThreshold, alarms.User_Defined_Alarm_Slot_0_Defintion);
            Assert.Equal(SmartAlarmType.UnderRate, alarms.User_Defined_Alarm_Slot_1_Defintion);
            Assert.Equal(SmartAlarmType.UnUsed, alarms.User_Defined_Alarm_Slot_2_Defintion);
            Assert.Equal(SmartAlarmType.OverFlowRate, alarms.User_Defined_Alarm_Slot_3_Defintion);
            Assert.True(alarms.User_Defined_Alarm_Slot_0_State);
            Assert.True(alarms.User_Defined_Alarm_Slot_1_State);
            Assert.False(alarms.User_Defined_Alarm_Slot_2_State);
            Assert.False(alarms.User_Defined_Alarm_Slot_3_State);
            // A nine-byte array throws, so the constructor reads at least ten bytes, the same
            // count Tag.Rma places at offset 92.
            Assert.Throws<IndexOutOfRangeException>(() => new RMAUserDefinedAlarms(new byte[9]));
        }

        [Fact]
        public void FirmwareVersionShowsReleaseMajorMinorBuild()
        {
            byte[] rma = Tag.Rma();
            rma[115] = 0x1A;
            rma[116] = 0x3C;
            // The expected text takes byte 116's hex digits 3 and C as the first two parts and
            // byte 115 as 1A.
            Assert.Equal("R3.C.1A", JobTests.Connect(JobTests.Feig, rma: rma).Read_RMA_AdapterFWVersion(false, ""));
        }

        [Fact]
        public void ChecksumThatIsNotHexThrows()
        {
            // The checksum field is built by hand so its text, 12G4, is not hexadecimal; the
            // string reader passes it through while the parser throws.
            NFCReader reader = JobTests.Connect(JobTests.Feig, Tag.Message(Tag.ProductDetails, Tag.MeterRead, Tag.Concat(Tag.Field("CRC001", 6), Tag.Field("12G4", 4))));
            Assert.Equal("12G4", reader.Read_Ndef_ChecksumString());
            Assert.Throws<FormatException>(() => reader.Read_Parse_Ndef_Checksum());
        }

        [Fact]
        public void FeigFindsNoTagWithoutTagOrReader()
        {
            // With the tag file deleted, connect-and-inventory gives -1, the reader reports itself
            // unconnected and Inventory throws a plain Exception.
            Tag.Remove();
            NFCReader reader = new NFCReader(JobTests.Feig);
            Assert.Equal(-1, reader.ConnectReaderDoInventory());
            Assert.False(reader.IsConnected());
            Assert.Throws<Exception>(() => reader.Inventory());

            Tag.Write();
            // The tag is back, but reader 999 is not found, so the result is -1 again.
            Assert.Equal(-1, new NFCReader("FEIG 999").ConnectReaderDoInventory());
        }

        [Fact]
        public void FeigFindsAReaderPluggedInAfterConnecting()
        {
            string readers = Environment.GetEnvironmentVariable("FEIG_USB_READERS");
            Tag.Write();
            NFCReader reader = new NFCReader("FEIG 103");
            // ConnectReader returns 0 even though 103 is not yet in the list; only Inventory fails
            // until it appears.
            Assert.Equal(0, reader.ConnectReader());
            Assert.Throws<Exception>(() => reader.Inventory());
            // found turns a thrown Exception into false, so Retry can keep polling while no reader
            // is present.
            Func<bool> found = () => { try { return reader.Inventory() == 0; } catch (Exception) { return false; } };
            try
            {
                // If the variable was unset, readers is null and the list becomes just ;103.
                Environment.SetEnvironmentVariable("FEIG_USB_READERS", readers + ";103");
                Assert.True(Retry(found));
                Assert.Equal(Tag.Uid, reader.TagSerialNumber);

                Environment.SetEnvironmentVariable("FEIG_USB_READERS", readers);
                // Taking 103 out of the list must make inventory fail and drop the connection.
                Assert.True(Retry(() => !found()));
                Assert.False(reader.IsConnected());

                // Plugged in again, the same tag is reached through the new reader module.
                Environment.SetEnvironmentVariable("FEIG_USB_READERS", readers + ";103");
                Assert.True(Retry(found));
                byte[] message = { 1, 2, 3 };
                // The mailbox echo shows the reconnected reader carries traffic as well as
                // inventory.
                Assert.Equal(message, reader.SendMailboxMessage(message, TimeSpan.FromSeconds(2)));
            }
            finally
            {
                // Restoring the list keeps reader 103 out of later tests, even when an assertion
                // above fails.
                Environment.SetEnvironmentVariable("FEIG_USB_READERS", readers);
            }
        }

        /// <summary>
        /// Calls done up to 50 times with 100 ms between calls, about five seconds, then calls it
        /// once more so the result reflects the latest state; done can run up to 51 times, so it
        /// has to be repeatable.
        /// </summary>
        static bool Retry(Func<bool> done)
        {
            for (int i = 0; i < 50 && !done(); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            return done();
        }

        [Fact]
        public void FeigMailboxReplyLongerThan28Bytes()
        {
            NFCReader reader = JobTests.Connect(JobTests.Feig);
            // Sends 200 bytes valued 1 to 200, far past 28, so a dropped, repeated or reordered
            // chunk changes the echoed array.
            byte[] message = Enumerable.Range(1, 200).Select(i => (byte)i).ToArray();
            Assert.Equal(message, reader.SendMailboxMessage(message, TimeSpan.FromSeconds(2)));
        }
    }
}
