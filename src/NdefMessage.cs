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

                string zerothAndFirstBits = ((char)record.Payload.GetRawData()[0] + "" + (char)record.Payload.GetRawData()[1]).ToString();

                if ((char)record.Payload.GetRawData()[0] == 80 && (char)record.Payload.GetRawData()[1] == 68)
                {
                    record.RecordType = NdefRecord.SensusNdefRecordType.ProductDetailsRecord;
                }
                else if ((char)record.Payload.GetRawData()[0] == 87 && (char)record.Payload.GetRawData()[1] == 82)
                {
                    record.RecordType = NdefRecord.SensusNdefRecordType.MeterReadRecord;
                }
                else if ((char)record.Payload.GetRawData()[0] == 67 && (char)record.Payload.GetRawData()[1] == 82 && record.Payload.GetRawData()[2] == 67)
                {
                    record.RecordType = NdefRecord.SensusNdefRecordType.CRCRecord;
                }

                recordList.Add(record);
                currentIndex += record.RecordSize;
            }
        }

    }
}
