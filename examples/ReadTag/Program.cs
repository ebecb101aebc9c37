// Reads a meter's NFC adapter through NFCReader: ReadTag <reader name> [RMA password]
using System;
using System.Linq;
using OBLAREN;

// Missing arguments become empty strings; the tests show that an empty reader name makes NFCReader
// pick the first reader listed.
string readerName = args.Length > 0 ? args[0] : "";
string password = args.Length > 1 ? args[1] : "";
// Any non-empty password switches every RMA read below to a protected read that presents it.
bool protectedRead = password != "";

Console.WriteLine("Readers: " + string.Join("; ", NFCReader.GetAvailableReaders()));

NFCReader reader = new NFCReader(readerName);
// A non-zero result ends the run before any read; the tests show -1 when no tag lies on the reader
// or no reader is attached.
if (reader.ConnectReaderDoInventory() != 0)
{
    Console.WriteLine("No tag found on " + reader.ReaderName);
    return;
}
Console.WriteLine("Tag " + reader.TagSerialNumber + " on " + reader.ReaderName);

// Text fields come back padded with NUL characters to their fixed width (the tests expect
// "NA2W1\0"), so each is trimmed before printing.
static string Text(string field) => field.TrimEnd('\0');
Console.WriteLine("Product details: " + Text(reader.Read_Ndef_Product_Details_Identifier()) + ", type " + Text(reader.Read_Ndef_Product_Type())
    + " " + Text(reader.Read_Ndef_Product_Type_Version()) + ", board " + Text(reader.Read_Ndef_BoardID()) + ", variant " + Text(reader.Read_Ndef_VariantID()));
Console.WriteLine("IDs: " + Text(reader.Read_Ndef_ID1()) + " | " + Text(reader.Read_Ndef_ID2()) + " | " + Text(reader.Read_Ndef_ID3()) + " | " + Text(reader.Read_Ndef_ID4()));
Console.WriteLine("Meter read: " + Text(reader.Read_Ndef_Meter_Read_Identifier()) + ", " + Text(reader.Read_Ndef_Meter_Volume()) + " "
    + Text(reader.Read_Ndef_Meter_Unit()) + " at " + Text(reader.Read_Ndef_Meter_DateTime()));
// The checksum string holds hex digits that the second call gives as a number, so "1A2B" prints as
// 6699.
Console.WriteLine("Checksum: " + reader.Read_Ndef_ChecksumString() + " = " + reader.Read_Parse_Ndef_Checksum());

Console.WriteLine("RMA map " + reader.Read_RMA_MapRev(protectedRead, password) + ", size " + reader.Read_RMA_StorageSize(protectedRead, password)
    + ", spare " + reader.Read_RMA_Spare(protectedRead, password));
// If a reset list read gives null, `?? new()` joins an empty collection instead, so the line still
// prints.
Console.WriteLine("Resets " + reader.Read_RMA_NumOfResets(protectedRead, password) + ", watchdog resets " + reader.Read_RMA_NumOfWDResets(protectedRead, password)
    + ", reasons " + string.Join(",", reader.Read_RMA_ResetReasons(protectedRead, password) ?? new())
    + ", times " + string.Join(",", reader.Read_RMA_ResetTime(protectedRead, password) ?? new()));
Console.WriteLine("Updated " + reader.Read_RMA_UpdateTime(protectedRead, password) + ", battery active " + reader.Read_RMA_SecondsBatActive(protectedRead, password)
    + " s, installed " + reader.Read_RMA_SecondsInstallation(protectedRead, password) + " s");
Console.WriteLine("Volume " + reader.Read_RMA_VolumeReading(protectedRead, password) + ", lifetime totalizer " + reader.Read_RMA_LifeTimeTotalizer(protectedRead, password)
    + ", test totalizer active " + reader.Read_RMA_SecondsTestTotalizerActive(protectedRead, password) + " s");
Console.WriteLine("Adapter " + reader.Read_RMA_AdapterFactoryID(protectedRead, password) + ", firmware " + reader.Read_RMA_AdapterFWVersion(protectedRead, password));

// A null alarm result skips its whole block, so an alarm read that gives nothing prints nothing.
RMAPreDefinedAlarms alarms = reader.Read_RMA_PreDefAlarmInfo(protectedRead, password);
if (alarms != null)
{
    // Reflection visits each public property of the alarm set, prints only states whose text is
    // not "Clear", and drops the PreDef_Alarm_ prefix, so PreDef_Alarm_MagneticTamper in state
    // Alarmed prints "Alarm MagneticTamper: Alarmed".
    foreach (var alarm in typeof(RMAPreDefinedAlarms).GetProperties())
    {
        object state = alarm.GetValue(alarms);
        if (state.ToString() != "Clear")
            Console.WriteLine("Alarm " + alarm.Name.Replace("PreDef_Alarm_", "") + ": " + state);
    }
}
RMAUserDefinedAlarms userAlarms = reader.Read_RMA_UserDefAlarmInfo(protectedRead, password);
if (userAlarms != null)
{
    Console.WriteLine("User alarm 0: " + userAlarms.User_Defined_Alarm_Slot_0_Defintion + " on ID " + userAlarms.User_Defined_Alarm_Slot_0_ID + ", " + userAlarms.User_Defined_Alarm_Slot_0_State);
    Console.WriteLine("User alarm 1: " + userAlarms.User_Defined_Alarm_Slot_1_Defintion + " on ID " + userAlarms.User_Defined_Alarm_Slot_1_ID + ", " + userAlarms.User_Defined_Alarm_Slot_1_State);
    Console.WriteLine("User alarm 2: " + userAlarms.User_Defined_Alarm_Slot_2_Defintion + " on ID " + userAlarms.User_Defined_Alarm_Slot_2_ID + ", " + userAlarms.User_Defined_Alarm_Slot_2_State);
    Console.WriteLine("User alarm 3: " + userAlarms.User_Defined_Alarm_Slot_3_Defintion + " on ID " + userAlarms.User_Defined_Alarm_Slot_3_ID + ", " + userAlarms.User_Defined_Alarm_Slot_3_State);
}

// The ping waits up to two seconds; a null reply prints "No ping reply", otherwise the reply bytes
// are shown in hex.
byte[] reply = reader.SendMailbox_FlexNet_Serial_Ping(TimeSpan.FromSeconds(2));
Console.WriteLine(reply != null ? "Ping reply: " + Convert.ToHexString(reply) : "No ping reply");

reader.DisconnectReader();
