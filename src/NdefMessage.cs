using System;
using System.Collections.Generic;

namespace OBLAREN
{
    public class NdefMessage
    {
        public byte[] rawData;
        public List<NdefRecord> recordList;

        /// <summary>
        /// Create a new Ndef Message from a byte array
        /// </summary>
        /// <param name="rawData">Byte array representing an NDEF message</param>
        public NdefMessage(byte[] rawData)
        {
            this.rawData = rawData;

            recordList = new List<NdefRecord>();
            ExtractRecords();
        }

        /// <summary>
        /// Go through the raw data and find all the NDEF records it contains
        /// </summary>
        private void ExtractRecords()
        {
            int currentIndex = 0;

            while (rawData.Length > currentIndex)
            {
                NdefRecord record = NdefRecord.Parse(rawData, currentIndex);

                // A record that is not a text record has no raw data, and a text record may be
                // shorter than the identifiers that are compared.
                byte[] text = record.Payload.GetRawData() ?? new byte[0];

                string zerothAndFirstBits = (text.Length < 2) ? "" : ((char)text[0] + "" + (char)text[1]).ToString();

                if (text.Length >= 2 && (char)text[0] == 80 && (char)text[1] == 68)
                {
                    record.RecordType = NdefRecord.SensusNdefRecordType.ProductDetailsRecord;
                }
                else if (text.Length >= 2 && (char)text[0] == 87 && (char)text[1] == 82)
                {
                    record.RecordType = NdefRecord.SensusNdefRecordType.MeterReadRecord;
                }
                else if (text.Length >= 3 && (char)text[0] == 67 && (char)text[1] == 82 && text[2] == 67)
                {
                    record.RecordType = NdefRecord.SensusNdefRecordType.CRCRecord;
                }

                recordList.Add(record);
                currentIndex += record.RecordSize;
            }
        }

    }
}
