/*
 * Splits an NDEF text payload. The low six bits of the first byte give the language-code length,
 * that many bytes follow as the language code, and the rest is the text. For 02 65 6E 48 69, the
 * status is 2, the language bytes are 65 6E and the text is 48 69.
 */
using System;
using System.Text;

namespace OBLAREN
{
    class NdefRecordText : INdefRecordPayload
    {
        private byte[] Text { get; set; }
        public byte Text_Record_Status_Byte{ get; set; }
        public byte[] Language_Code { get; set; }

        public NdefRecordText()
        {
            Text = new byte[0];
            Text_Record_Status_Byte = 0;
            Language_Code = new byte[0];
        }

        public override string ToString()
        {
            return Encoding.Default.GetString(Text);
        }

        public byte[] GetRawData()
        {
            return Text;
        }

        public static NdefRecordText Parse(byte[] data)
        {
            NdefRecordText newRecordText = new NdefRecordText();

            if (data.Length != 0)
            {
                byte status = (byte)(data[0] & 0x3F);
                newRecordText.Text_Record_Status_Byte = status;
                newRecordText.Language_Code = new byte[status];
                Array.Copy(data, 1, newRecordText.Language_Code, 0, status);

                // A payload holding only the status byte and the language code leaves Text empty.
                if (status + 1 < data.Length)
                {
                    newRecordText.Text = new byte[data.Length - (status + 1)];
                    Array.Copy(data, status + 1, newRecordText.Text, 0, data.Length - (status + 1));
                }
            }
            return newRecordText;
        }
    }
}
