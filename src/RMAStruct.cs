/*
 * Decodes packed meter alarm data into alarm-state values. RMAPreDefinedAlarms keeps one 64-bit
 * word in which each predefined alarm occupies a two-bit field, and each of its properties
 * extracts one field through Get_Alarm_Info on every read. RMAUserDefinedAlarms takes at least ten
 * bytes. The first four become a 32-bit state bitmap, the next two carry four 4-bit slot type
 * codes, and the last four are slot IDs that index into that bitmap. Both classes are filled only
 * by their constructors, so their results depend only on the input given there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sensus.Protocols.FlexNet;

namespace OBLAREN
{
    /// <summary>
    /// Read-only view over the predefined alarm word; no property changes it, so repeated reads
    /// give the same results.
    /// </summary>
    public class RMAPreDefinedAlarms
    {
        /// <summary>
        /// Holds two bits per alarm, with alarm N in bits 2N and 2N+1, so the 22 alarms that have
        /// properties use bits 0 through 43 and the upper bits are not read.
        /// </summary>
        private ulong PDAdata;

        /// <summary>
        /// Stores the word as given; no field is decoded until a property is read.
        /// </summary>
        public RMAPreDefinedAlarms(ulong info)
        {
            PDAdata = info;
        }

        /// <summary>
        /// Shifts the alarm's two-bit field down to bit 0 and masks it; for DeadBattery (index 3)
        /// and a word of 0x80, (0x80 &gt;&gt; 6) &amp; 0x03 = 2, which maps to Alarmed.
        /// </summary>
        private AlarmStateVectorEntry Get_Alarm_Info(int index)
        {
            AlarmStateVectorEntry retval = AlarmStateVectorEntry.Clear;
            // The shift count index * 2 must stay below 64, because C# uses only the low six bits
            // of a shift count on a ulong, so an index of 32 would read bits 0 and 1 again.
            byte alarm_info = (byte)((PDAdata >> (index * 2)) & 0x03);
            // The mask leaves only the values 0 to 3, and each has a branch, so the initial Clear
            // is returned only through the 0 branch.
            if (alarm_info == 0)
            {
                retval = AlarmStateVectorEntry.Clear;
            }
            else if (alarm_info == 1)
            {
                retval = AlarmStateVectorEntry.NotCleared;
            }
            else if (alarm_info == 2)
            {
                retval = AlarmStateVectorEntry.Alarmed;
            }
            else if (alarm_info == 3)
            {
                retval = AlarmStateVectorEntry.Error;
            }
            return retval;
        }

        // Predefined alarm map
        private readonly string[] PreDefined_Alarm_Print = new[]
        {
            "Upgrade Mode", "Severe Hardware Failure", "NV Memory Error", "Dead Battery", "Empty Pipe", "Magnetic Tamper",
            "Meter Disconnect Tamper", "Near End Of Life", "Beyond End Of Life", "Metrology Comm Error", "Critical Hardware Warning",
            "Reboot", "EMF Range", "Low Field", "High Current", "Low Primary Battery", "Low Secondary Battery",
            "Glide Slope", "High Temperature", "Config Error", "Actuator Failure", "Humidity Sensor Read", "Predefined22", "Predefined23",
            "NotFound"
        };

        /// <summary>
        /// These are field positions in the alarm word, and each property passes one of them to
        /// Get_Alarm_Info. Their order matches PreDefined_Alarm_Print, so changing a value moves
        /// which bits that property reads.
        /// </summary>
        private const byte UpgradeMode_Index = 0;
        private const byte SevereHardwareFailure_Index = 1;
        private const byte NVMemoryError_Index = 2;
        private const byte DeadBattery_Index = 3;
        private const byte EmptyPipe_Index = 4;
        private const byte MagneticTamper_Index = 5;
        private const byte MeterDisconnectTamper_Index = 6;
        private const byte NearEndOfLife_Index = 7;
        private const byte BeyondEndOfLife_Index = 8;
        private const byte MetrologyCommError_Index = 9;
        private const byte CriticalHardwareWarning_Index = 10;
        private const byte Reboot_Index = 11;
        private const byte EMFRange_Index = 12;
        private const byte LowField_Index = 13;
        private const byte HighCurrent_Index = 14;
        private const byte LowPrimaryBattery_Index = 15;
        private const byte LowSecondaryBattery_Index = 16;
        private const byte GlideSlope_Index = 17;
        private const byte HighTemperature_Index = 18;
        private const byte ConfigError_Index = 19;
        private const byte ActuatorFailure_Index = 20;
        private const byte HumiditySensorRead_Index = 21;
        private const byte Predefined22 = 22;
        private const byte Predefined23 = 23;
        private const byte NotFound = 255;

        /// <summary>
        /// Each property below decodes its own alarm on every read instead of caching, so it always
        /// reflects the word passed to the constructor.
        /// </summary>
        public AlarmStateVectorEntry PreDef_Alarm_UpgradeMode
        {
            get { return Get_Alarm_Info(UpgradeMode_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_SevereHardwareFailure
        {
            get { return Get_Alarm_Info(SevereHardwareFailure_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_NVMemoryError
        {
            get { return Get_Alarm_Info(NVMemoryError_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_DeadBattery
        {
            get { return Get_Alarm_Info(DeadBattery_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_EmptyPipe
        {
            get { return Get_Alarm_Info(EmptyPipe_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_MagneticTamper
        {
            get { return Get_Alarm_Info(MagneticTamper_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_MeterDisconnectTamper
        {
            get { return Get_Alarm_Info(MeterDisconnectTamper_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_NearEndOfLife
        {
            get { return Get_Alarm_Info(NearEndOfLife_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_BeyondEndOfLife
        {
            get { return Get_Alarm_Info(BeyondEndOfLife_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_MetrologyCommError
        {
            get { return Get_Alarm_Info(MetrologyCommError_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_CriticalHardwareWarning
        {
            get { return Get_Alarm_Info(CriticalHardwareWarning_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_Reboot
        {
            get { return Get_Alarm_Info(Reboot_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_EMFRange
        {
            get { return Get_Alarm_Info(EMFRange_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_LowField
        {
            get { return Get_Alarm_Info(LowField_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_HighCurrent
        {
            get { return Get_Alarm_Info(HighCurrent_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_LowPrimaryBattery
        {
            get { return Get_Alarm_Info(LowPrimaryBattery_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_LowSecondaryBattery
        {
            get { return Get_Alarm_Info(LowSecondaryBattery_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_GlideSlope
        {
            get { return Get_Alarm_Info(GlideSlope_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_HighTemperature
        {
            get { return Get_Alarm_Info(HighTemperature_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_ConfigError
        {
            get { return Get_Alarm_Info(ConfigError_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_ActuatorFailure
        {
            get { return Get_Alarm_Info(ActuatorFailure_Index); }
        }

        public AlarmStateVectorEntry PreDef_Alarm_HumiditySensorRead
        {
            get { return Get_Alarm_Info(HumiditySensorRead_Index); }
        }
    }

    /// <summary>
    /// Decodes a user-defined alarm block of four slots; each slot has a 4-bit type code and an ID
    /// that selects a bit of the 32-bit state bitmap.
    /// </summary>
    public class RMAUserDefinedAlarms
    {
        /// <summary>
        /// Needs at least ten elements, since index 9 is read; a shorter sequence throws
        /// IndexOutOfRangeException here, and a null one throws ArgumentNullException in ToArray.
        /// </summary>
        public RMAUserDefinedAlarms(IEnumerable<byte> info)
        {
            // Materialized once, so the sequence is enumerated a single time and can be indexed by
            // position.
            var alarm_info = info.ToArray();
            // BitArray takes bits least significant first within each byte, so bitmap index 9 is
            // bit 1 of the second byte; bytes 4 onward are not part of the bitmap.
            bits = new BitArray(alarm_info.Take(4).ToArray());
            // Byte 4 holds slot 0 in its low nibble and slot 1 in its high nibble, so a value of
            // 0x31 gives slot 0 type 1 and slot 1 type 3.
            Alarm_Slot_0_Definition = (byte)((alarm_info[Alarm_Defintion_Slot_10_Index]) & 0x0f);
            Alarm_Slot_1_Definition = (byte)(((alarm_info[Alarm_Defintion_Slot_10_Index]) & 0xf0) >> 4);
            // Byte 5 packs slots 2 and 3 the same way.
            Alarm_Slot_2_Definition = (byte)((alarm_info[Alarm_Defintion_Slot_32_Index]) & 0x0f);
            Alarm_Slot_3_Definition = (byte)(((alarm_info[Alarm_Defintion_Slot_32_Index]) & 0xf0) >> 4);
            // Slot IDs are kept as full bytes with no range check here; they are used only when a
            // State property is read.
            User_Defined_Alarm_Slot_0_ID = alarm_info[Alarm_ID_Slot_0_Index];
            User_Defined_Alarm_Slot_1_ID = alarm_info[Alarm_ID_Slot_1_Index];
            User_Defined_Alarm_Slot_2_ID = alarm_info[Alarm_ID_Slot_2_Index];
            User_Defined_Alarm_Slot_3_ID = alarm_info[Alarm_ID_Slot_3_Index];
        }

        /// <summary>
        /// Holds 32 entries built from the first four input bytes; fewer input bytes give a shorter
        /// bitmap.
        /// </summary>
        private BitArray bits;
        private byte Alarm_Slot_0_Definition;
        private byte Alarm_Slot_1_Definition;
        private byte Alarm_Slot_2_Definition;
        private byte Alarm_Slot_3_Definition;

        // Define offset variables for the User Defined Alarms
        private const byte Alarm_Defintion_Slot_10_Index = 4;
        private const byte Alarm_Defintion_Slot_32_Index = 5;
        private const byte Alarm_ID_Slot_0_Index = 6;
        private const byte Alarm_ID_Slot_1_Index = 7;
        private const byte Alarm_ID_Slot_2_Index = 8;
        private const byte Alarm_ID_Slot_3_Index = 9;
        private const byte MAX_Slots = 4;

        // User Alarm Map 
        private readonly string[] User_Alarm_Print = new[]
        {
            "Under Threshold", "Over Threshold", "Inside Range", "Outside Range", "Over Rate", "Under Rate",
            "Unused"
        };

        /// <summary>
        /// Maps the slot's 4-bit code so that 0 to 5 select a type in the order of
        /// User_Alarm_Print, and 6 through 15 all become UnUsed. The three properties after this
        /// one repeat the same mapping for their own slots.
        /// </summary>
        public SmartAlarmType User_Defined_Alarm_Slot_0_Defintion
        {
            get
            {
                SmartAlarmType definiton;
                switch (Alarm_Slot_0_Definition)
                {
                    case 0:
                        definiton = SmartAlarmType.UnderThreshold;
                        break;
                    case 1:
                        definiton = SmartAlarmType.OverThreshold;
                        break;
                    case 2:
                        definiton = SmartAlarmType.InsideRange;
                        break;
                    case 3:
                        definiton = SmartAlarmType.OutsideRange;
                        break;
                    case 4:
                        definiton = SmartAlarmType.OverFlowRate;
                        break;
                    case 5:
                        definiton = SmartAlarmType.UnderRate;
                        break;
                    // A nibble can reach 15, so the default branch covers every code that has no
                    // named type.
                    default:
                        definiton = SmartAlarmType.UnUsed;
                        break;
                }
                return definiton;
            }
        }

        /// <summary>
        /// Applies the same mapping as slot 0 to the high nibble of byte 4.
        /// </summary>
        public SmartAlarmType User_Defined_Alarm_Slot_1_Defintion
        {
            get
            {
                SmartAlarmType definiton;
                switch (Alarm_Slot_1_Definition)
                {
                    case 0:
                        definiton = SmartAlarmType.UnderThreshold;
                        break;
                    case 1:
                        definiton = SmartAlarmType.OverThreshold;
                        break;
                    case 2:
                        definiton = SmartAlarmType.InsideRange;
                        break;
                    case 3:
                        definiton = SmartAlarmType.OutsideRange;
                        break;
                    case 4:
                        definiton = SmartAlarmType.OverFlowRate;
                        break;
                    case 5:
                        definiton = SmartAlarmType.UnderRate;
                        break;
                    default:
                        definiton = SmartAlarmType.UnUsed;
                        break;
                }
                return definiton;
            }
        }

        /// <summary>
        /// Applies the same mapping as slot 0 to the low nibble of byte 5.
        /// </summary>
        public SmartAlarmType User_Defined_Alarm_Slot_2_Defintion
        {
            get
            {
                SmartAlarmType definiton;
                switch (Alarm_Slot_2_Definition)
                {
                    case 0:
                        definiton = SmartAlarmType.UnderThreshold;
                        break;
                    case 1:
                        definiton = SmartAlarmType.OverThreshold;
                        break;
                    case 2:
                        definiton = SmartAlarmType.InsideRange;
                        break;
                    case 3:
                        definiton = SmartAlarmType.OutsideRange;
                        break;
                    case 4:
                        definiton = SmartAlarmType.OverFlowRate;
                        break;
                    case 5:
                        definiton = SmartAlarmType.UnderRate;
                        break;
                    default:
                        definiton = SmartAlarmType.UnUsed;
                        break;
                }
                return definiton;
            }
        }

        /// <summary>
        /// Applies the same mapping as slot 0 to the high nibble of byte 5.
        /// </summary>
        public SmartAlarmType User_Defined_Alarm_Slot_3_Defintion
        {
            get
            {
                SmartAlarmType definiton;
                switch (Alarm_Slot_3_Definition)
                {
                    case 0:
                        definiton = SmartAlarmType.UnderThreshold;
                        break;
                    case 1:
                        definiton = SmartAlarmType.OverThreshold;
                        break;
                    case 2:
                        definiton = SmartAlarmType.InsideRange;
                        break;
                    case 3:
                        definiton = SmartAlarmType.OutsideRange;
                        break;
                    case 4:
                        definiton = SmartAlarmType.OverFlowRate;
                        break;
                    case 5:
                        definiton = SmartAlarmType.UnderRate;
                        break;
                    default:
                        definiton = SmartAlarmType.UnUsed;
                        break;
                }
                return definiton;
            }
        }

        /// <summary>
        /// Reads the bitmap bit chosen by the slot's ID; an ID of 32 or more, or one beyond a
        /// shorter bitmap, makes BitArray throw ArgumentOutOfRangeException at this read.
        /// </summary>
        public bool User_Defined_Alarm_Slot_0_State => bits[User_Defined_Alarm_Slot_0_ID];
        public bool User_Defined_Alarm_Slot_1_State => bits[User_Defined_Alarm_Slot_1_ID];
        public bool User_Defined_Alarm_Slot_2_State => bits[User_Defined_Alarm_Slot_2_ID];
        public bool User_Defined_Alarm_Slot_3_State => bits[User_Defined_Alarm_Slot_3_ID];

        /// <summary>
        /// These are the raw slot IDs from bytes 6 to 9, one per slot in slot order.
        /// </summary>
        public byte User_Defined_Alarm_Slot_0_ID { get; }
        public byte User_Defined_Alarm_Slot_1_ID { get; }
        public byte User_Defined_Alarm_Slot_2_ID { get; }
        public byte User_Defined_Alarm_Slot_3_ID { get; }
    }
}
