/*
 * Parses one NDEF record from a byte array at a given index and reports how many bytes it used, so
 * NdefMessage can step from record to record. Parse reads the header flags, the type length, a
 * one- or four-byte payload length, an optional id length, then the type, id and payload. Only a
 * record with type name format 1 and the single type byte 'T' gets its payload parsed by
 * NdefRecordText; every other record keeps the empty NdefRecordPayload. RecordType is not set
 * here.
 */
using System;

namespace OBLAREN
{
    public class NdefRecord
    {
        public enum SensusNdefRecordType
        {
            ProductDetailsRecord,
            CRCRecord,
            MeterReadRecord
        }

        /// <summary>
        /// Left unassigned, it reads as ProductDetailsRecord, the first enum member, which is what
        /// NdefMessage leaves on records that match none of its prefixes.
        /// </summary>
        public SensusNdefRecordType RecordType;

        private bool MessageBeginFlag { get; set; }
        private bool MessageEndFlag { get; set; }
        private bool ChunkFlag { get; set; }
        private bool ShortRecordFlag { get; set; }
        private bool IdPresentFlag { get; set; }

        private int TypeNameFormat { get; set; }
        private byte[] Type { get; set; }
        private byte[] Id { get; set; }
        public INdefRecordPayload Payload { get; set; }

        public bool Is_Text_Record { get; set; }

        public int RecordSize { get; set; }

        private NdefRecord()
        {
            MessageBeginFlag = false;
            MessageEndFlag = false;
            ChunkFlag = false;
            ShortRecordFlag = false;
            IdPresentFlag = false;

            TypeNameFormat = 0;
            Type = new byte[0];
            Id = new byte[0];
            Payload = new NdefRecordPayload();
            // An empty input array returns this default record unchanged, so RecordSize stays 3.
            RecordSize = 3;
        }

        public static NdefRecord Parse(byte[] rawData, int index)
        {
            NdefRecord newRecord = new NdefRecord();
            int initialIndex = index;
            if (rawData.Length != 0)
            {
                // Header bits from high to low are message begin, message end, chunk, short record
                // and id present, then a 3-bit type name format. For example, 0xD1 sets begin, end
                // and short record with format 1.
                int hdr = rawData[index++];
                bool mb = ((hdr & 0x80) != 0);
                bool me = ((hdr & 0x40) != 0);
                bool cf = ((hdr & 0x20) != 0);
                bool sr = ((hdr & 0x10) != 0);
                bool il = ((hdr & 0x08) != 0);
                int tnf = (hdr & 0x07);

                int typeLen = rawData[index++];

                int payloadLen = rawData[index++];
                // Without the short-record bit the length takes four bytes: 00 00 01 2C gives 300.
                if (sr == false)
                {
                    // A long record's four length bytes come most significant first.
                    payloadLen = (payloadLen << 8) | rawData[index++];
                    payloadLen = (payloadLen << 8) | rawData[index++];
                    payloadLen = (payloadLen << 8) | rawData[index++];
                }

                int idLen = 0;
                if (il == true)
                {
                    idLen = rawData[index++];
                }

                byte[] type = new byte[typeLen];
                for (int i = 0; i < typeLen; ++i)
                {
                    type[i] = rawData[index++];
                }

                byte[] id = new byte[idLen];
                for (int i = 0; i < idLen; ++i)
                {
                    id[i] = rawData[index++];
                }

                // A payload longer than the bytes left after the header throws rather than being
                // truncated.
                if (payloadLen < 0 || payloadLen > rawData.Length - index)
                {
                    throw new ArgumentException("Payload length exceeds the available record data.", "rawData");
                }

                // Header plus payload: a short record with one type byte, no id and a 10-byte
                // payload uses 4 + 10 = 14 bytes.
                newRecord.RecordSize = index - initialIndex + payloadLen;
                newRecord.MessageBeginFlag = mb;
                newRecord.MessageEndFlag = me;
                newRecord.ChunkFlag = cf;
                newRecord.ShortRecordFlag = sr;
                newRecord.IdPresentFlag = il;
                newRecord.TypeNameFormat = tnf;
                newRecord.Type = type;
                newRecord.Id = id;


                byte[] data = new byte[payloadLen];
                Array.Copy(rawData, index, data, 0, payloadLen);

                if (1 == tnf // corresponds to RTD type in NFC Forum Ndef 
                    && 1 == typeLen // matches spec for Text Ndef record type RTD_TEXT 
                    && 'T' == type[0]) // first byte contains 84, or 'T', which is value for Text type spec
                {
                    newRecord.Is_Text_Record = true;
                    newRecord.Payload = NdefRecordText.Parse(data);
                }
                else
                {
                    newRecord.Is_Text_Record = false;
                }
            }
            return newRecord;
        }
    }

    /// <summary>
    /// Placeholder for non-text records: GetRawData returns null, which NdefMessage replaces with
    /// an empty array.
    /// </summary>
    class NdefRecordPayload : INdefRecordPayload
    {
        public byte Text_Record_Status_Byte { get; set; }
        public byte[] Language_Code { get; set; }

        public override string ToString()
        {
            return "Empty Payload";
        }

        public byte[] GetRawData()
        {
            return null;
        }
    }
}
