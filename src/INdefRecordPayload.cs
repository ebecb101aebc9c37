/*
 * Defines what an NDEF record payload exposes: raw bytes, text form, status byte and language
 * code.
 */
namespace OBLAREN
{
    public interface INdefRecordPayload
    {
        string ToString();
        byte[] GetRawData();
        byte Text_Record_Status_Byte { get; set; }
        byte[] Language_Code { get; set; }

    }
}
