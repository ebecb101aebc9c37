/*
 * Builds raw ISO 15693 request frames for an ST25DV tag's commands and sends them through the
 * reader module's SendProtocol call. Each public command clears Frame and writes the reader header
 * in StartFEIGFrame. AddGenericSTFrame then appends flags, command code, manufacturer code and the
 * reversed tag UID, and the command adds its own parameters before calling SendReceiveFrame. That
 * call replaces Frame with the response bytes, which the command then reads by index, so Frame is
 * shared state and calls on one instance must not overlap. Each command returns 0 on success and
 * -1 on any failure.
 */
using FEDM.Core;
using FEDM.Core.Utility;
using System;
using System.Collections.Generic;

using System.Linq;

namespace OBLAREN
{
    class OBIDTransMode
    {
        ReaderModule readermodule;
        List<byte> Frame;
        /// <summary>
        /// Hex strings of the last request and response, set by each SendReceiveFrame.
        /// </summary>
        public string Sendframe;
        public string Responseframe;
        /// <summary>
        /// Tag serial as a hex string, most significant byte first; AddGenericSTFrame reverses it
        /// for the frame.
        /// </summary>
        private string TagUID = "";

        public OBIDTransMode(ReaderModule rm, string sn)
        {
            readermodule = rm;
            TagUID = sn;
            Frame = new List<byte>();
        }

        /// <summary>
        /// Clears Frame first, so each command builds a new request from an empty list.
        /// </summary>
        private void StartFEIGFrame(byte mode, int numberofbytesinresponse)
        {
            Frame.Clear();
            Frame.Add(mode); // 0x01 == read, 0x02 == write
            // The length is in bits, e.g. 17 response bytes give 136 (0x88), sent in two bytes,
            // most significant first.
            int crc_frame_len = numberofbytesinresponse * 8; // length in BITS
            byte hibyte = (byte)((crc_frame_len & 0xFF00) >> 8);
            byte lobyte = (byte)(crc_frame_len & 0x00FF);
            Frame.Add(hibyte);
            Frame.Add(lobyte);

            Frame.Add(0x02); // PN CRC16
            Frame.Add(0x1F); // start FEIG tx & rf rates trigger
        }

        private void AddGenericSTFrame(byte command)
        {
            // ISO 15693 request flags: 0x02 selects the high data rate and 0x20 the addressed
            // mode, which is why the UID follows.
            byte flags = 0x22;


            Frame.Add(flags);
            Frame.Add(command);

            // add command & address fields
            if (command != ST25Def.Get_System_Info_CMD)
            {
                // Skipped only for Get System Info, a standard ISO 15693 command; the custom
                // commands carry this byte.
                Frame.Add(0x02); // manufacturer code ST
            }

            byte[] data = FEDM.Core.Utility.HexConvert.HexStringToByteArray(TagUID);
            // The hex string has the UID most significant byte first, while the frame sends it
            // least significant first, e.g. hex 01020304 goes out as 04 03 02 01.
            Array.Reverse(data);
            for (var i = 0; i < data.Length; i++)
                Frame.Add(data[i]);

        }

        private int SendReceiveFrame(int numberofbytesinresponse)
        {

            const byte PROTOCOL_ISO = 0xBF;

            int errcode = -1;

            Sendframe = FEDM.Core.Utility.HexConvert.ByteArrayToHexString(Frame.ToArray());

            // Any nonzero reader result becomes -1, and Frame keeps the request.
            errcode = readermodule.ICmd.SendProtocol(PROTOCOL_ISO, Sendframe, out Responseframe);

            if (errcode != 0)
            {
                errcode = -1;
            }
            else
            {
                // From here on Frame holds the response, which callers read by index.
                Frame = FEDM.Core.Utility.HexConvert.HexStringToByteArray(Responseframe).ToList();

                // The length check guards the fixed indices callers read, e.g. ReadDynamicConfig
                // expects 4 bytes and reads index 1.
                if (Frame.Count >= numberofbytesinresponse)
                {
                    errcode = Frame.ElementAt(0); // status byte == 0 for no error
                    if (errcode != 0)
                    {
                        errcode = -1;
                    }
                }
                else
                {
                    // A response shorter than expected lacks the fields that callers read.
                    errcode = -1;
                }
            }

            return errcode;
        }

        private const byte Options_ReadRequest = 1 << 0;
        private const byte Options_WriteRequest = 1 << 1;
        public int GetMemorySize(ref byte BlockSize, ref UInt32 Num_Blocks)
        {
            int numberofbytesinresponse = 17;

            StartFEIGFrame(Options_ReadRequest, numberofbytesinresponse);

            AddGenericSTFrame(ST25Def.Get_System_Info_CMD);

            int errcode = SendReceiveFrame(numberofbytesinresponse);

            if (errcode == 0)
            {
                // Bytes 12 and 13 of the 17-byte response are copied as they are, with no
                // conversion.
                BlockSize = Frame.ElementAt(13);
                Num_Blocks = Frame.ElementAt(12);
            }

            return errcode;
        }

        public int ManageGPO(byte GPOvalue)
        {
            int numberofbytesinresponse = 3;

            StartFEIGFrame(Options_WriteRequest, numberofbytesinresponse);

            AddGenericSTFrame(ST25Def.Manage_GPO_CMD);

            // One GPO value byte follows the UID.
            Frame.Add(GPOvalue);

            return SendReceiveFrame(numberofbytesinresponse);
        }

        public int PresentPassword(byte passwordnumber, string password)
        {
            int numberofbytesinresponse = 3;

            StartFEIGFrame(Options_WriteRequest, numberofbytesinresponse);

            AddGenericSTFrame(ST25Def.Present_Password_CMD);

            // The password slot number comes first, then the hex password bytes reversed, in the
            // same byte order as the UID.
            Frame.Add(passwordnumber);

            byte[] data = FEDM.Core.Utility.HexConvert.HexStringToByteArray(password);
            Array.Reverse(data);
            for (var i = 0; i < data.Length; i++)
                Frame.Add(data[i]);


            return SendReceiveFrame(numberofbytesinresponse);
        }
        /// <summary>
        /// Builds the same frame as PresentPassword but with the write command code.
        /// </summary>
        public int WritePassword(byte passwordnumber, string password)
        {
            int numberofbytesinresponse = 3;

            StartFEIGFrame(Options_WriteRequest, numberofbytesinresponse);

            AddGenericSTFrame(ST25Def.Write_Password_CMD);

            Frame.Add(passwordnumber);

            byte[] data = FEDM.Core.Utility.HexConvert.HexStringToByteArray(password);
            Array.Reverse(data);
            for (var i = 0; i < data.Length; i++)
                Frame.Add(data[i]);

            return SendReceiveFrame(numberofbytesinresponse);
        }

        public int WriteMailbox(bool fastmode, byte[] message)
        {
            int numberofbytesinresponse = 3;

            StartFEIGFrame(Options_WriteRequest, numberofbytesinresponse);

            byte chpwrite;

            if (!fastmode)
            {
                chpwrite = ST25Def.Write_Mailbox_CMD;
            }
            else
            {
                chpwrite = ST25Def.Fast_Write_Mailbox_CMD;
            }

            AddGenericSTFrame(chpwrite);

            // The length byte is the message length minus one, e.g. a 3-byte message sends 0x02.
            Frame.Add((byte)(message.Length - 1));
            for (var i = 0; i < message.Length; i++)
                Frame.Add(message[i]);

            return SendReceiveFrame(numberofbytesinresponse);
        }
        public int ReadMailboxLength(bool fastmode, ref byte length)
        {
            int numberofbytesinresponse = 4;

            StartFEIGFrame(Options_ReadRequest, numberofbytesinresponse);

            byte chprmbl;

            if (!fastmode)
            {
                chprmbl = ST25Def.Read_Mailbox_Length_CMD;
            }
            else
            {
                chprmbl = ST25Def.Fast_Read_Mailbox_Length_CMD;
            }
            AddGenericSTFrame(chprmbl);

            int errcode = SendReceiveFrame(numberofbytesinresponse);
            if (errcode == 0)
            {
                // Index 1 is the byte right after the status byte.
                length = Frame.ElementAt(1);
            }
            return errcode;
        }

        public int ReadMailbox(bool fastmode, byte pointer, byte length, ref byte[] data)
        {
            int errcode;
            // Expects at least length + 4 bytes, e.g. length 9 needs a 13-byte response.
            int numberofbytesinresponse = length + 4;

            StartFEIGFrame(Options_ReadRequest, numberofbytesinresponse);

            byte chprm;

            if (!fastmode)
            {
                chprm = ST25Def.Read_Mailbox_CMD;
            }
            else
            {
                chprm = ST25Def.Fast_Read_Mailbox_CMD;
            }

            AddGenericSTFrame(chprm);

            Frame.Add(pointer);
            Frame.Add(length);

            errcode = SendReceiveFrame(numberofbytesinresponse);

            if (errcode == 0)
            {
                // data must hold Count - 3 bytes; a 13-byte response fills data[0] through
                // data[9].
                for (int i = 1; i < Frame.Count - 2; i++) // excludes status byte, tmm header and crc MSB & LSBytes
                {
                    data[i - 1] = Frame.ElementAt(i);
                }
            }
            return errcode;
        }
        public int ReadDynamicConfig(bool fastmode, byte pointer, ref byte data)
        {
            int numberofbytesinresponse = 4;

            StartFEIGFrame(Options_ReadRequest, numberofbytesinresponse);

            byte chprdc;

            if (!fastmode)
            {
                chprdc = ST25Def.Read_Dyn_Config_CMD;
            }
            else
            {
                chprdc = ST25Def.Fast_Read_Dyn_Config_CMD;
            }

            AddGenericSTFrame(chprdc);

            Frame.Add(pointer);


            int errcode = SendReceiveFrame(numberofbytesinresponse);

            if (errcode == 0)
            {
                // Index 1 holds the register value after the status byte.
                data = Frame.ElementAt(1);
            }
            return errcode;
        }

        public int WriteDynamicConfig(bool fastmode, byte pointer, byte data)
        {
            int numberofbytesinresponse = 3;

            StartFEIGFrame(Options_WriteRequest, numberofbytesinresponse);

            byte chpdc;

            if (!fastmode)
            {
                chpdc = ST25Def.Write_Dyn_Config_CMD;
            }
            else
            {
                chpdc = ST25Def.Fast_Write_Dyn_Config_CMD;
            }

            AddGenericSTFrame(chpdc);

            // The register address comes first, then the value written to it.
            Frame.Add(pointer);
            Frame.Add(data);

            return SendReceiveFrame(numberofbytesinresponse);

        }

    }
}
