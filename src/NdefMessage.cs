using System;
using System.Collections.Generic;

namespace OBLAREN
{
    /// <summary>
    /// Splits a byte array into consecutive NDEF records and tags each one by the first letters of
    /// its text.
    /// </summary>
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

            // Each record advances the index by its RecordSize, which is at least 3 bytes, so the
            // loop always ends. Parse throws when a record runs past the end.
            while (rawData.Length > currentIndex)
            {
                NdefRecord record = NdefRecord.Parse(rawData, currentIndex);

                // A record that is not a text record has no raw data, and a text record may be
                // shorter than the identifiers that are compared.
                byte[] text = record.Payload.GetRawData() ?? new byte[0];

                if (text.Length >= 2 && text[0] == 'P' && text[1] == 'D')
                {
                    record.RecordType = NdefRecord.SensusNdefRecordType.ProductDetailsRecord;
                }
                else if (text.Length >= 2 && text[0] == 'W' && text[1] == 'R')
                {
                    record.RecordType = NdefRecord.SensusNdefRecordType.MeterReadRecord;
                }
                else if (text.Length >= 3 && text[0] == 'C' && text[1] == 'R' && text[2] == 'C')
                {
                    record.RecordType = NdefRecord.SensusNdefRecordType.CRCRecord;
                }

                // A record that matches none of the prefixes keeps the enum default,
                // ProductDetailsRecord.
                recordList.Add(record);
                currentIndex += record.RecordSize;
            }
        }

    }
}
