/*
 * Drives a contactless reader through a PC/SC card handle. Each method builds one command APDU in
 * the shared Frame list, SendReceiveFrame passes it to SCardTransmit and replaces Frame with the
 * reply, and callers then read result fields from Frame. Reader-level calls switch transparent
 * mode, the RF field, protocol, speed and sleep-mode card detection; tag-level calls wrap ISO
 * 15693 commands from ST25Def in a transparent-mode transceive APDU addressed to TagUID. Every
 * request follows the same order: StartHIDFrame, a 0x00 at LCposition_in_Frame later overwritten
 * with the body length, the body, then a trailing 0x00. Init sets the reader up for ISO 15693 at
 * 106 kbps, and Release leaves transparent mode.
 */
using System;
using System.Runtime.InteropServices;
using FEDM.Core.Utility;
using System.Collections.Generic;
using System.Linq;

namespace OBLAREN
{
	class HIDTransMode
	{
		#region Variables
		//HID Opcodes (CLA-Class)
		const byte CLA_Class = 0xFF;

		//HID INS Codes
		const byte INS_Code_Get_Data = 0xCA;
		const byte INS_Code_Load_Keys = 0x82;
		const byte INS_Code_Read_Binary = 0xB0;
		const byte INS_Code_Update_Binary = 0xD6;
		const byte INS_Transparent_Mode = 0x68;
		const byte INS_OMNIKEY_Specific = 0x70;

		//HID OMNIKEY INS Code specific
		const int HID_Vendor_ID = 0x76B;
		const byte Root_ReaderInformationApi = 0xA2;
		const byte Get_Value = 0xA0;
		const byte Set_Value = 0xA1;
		const byte Branch_ContactlessSlotConfiguration = 0xA4;
		const byte Branch_ReaderConfigurationControl = 0xA9;
		const byte Tag_ApplySettings = 0x80;
		const byte SubBranch_ContactlessCommon = 0xA0;
		const byte Tag_SleepModeCardDetectionEnable = 0x8E;

		//HID P1
		const byte P1_Transparent_Mode = 0x0E;

		//HID P2
		const byte P2_Set_Protocol = 0x00;
		const byte P2_Set_Speed = 0x01;
		const byte P2_Set_Field = 0x02;
		const byte P2_Transceive = 0x03;
		const byte P2_Enter_Transparent_Mode = 0x06;
		const byte P2_Exit_Transparent_Mode = 0x07;

		//Protocols
		const byte Protocol_ISO_IEC_15693 = 0x01;
		const byte Protocol_ISO_IEC_14443_A = 0x02;
		const byte Protocol_ISO_IEC_14443_B = 0x03;
		const byte Protocol_iClass_15693 = 0x04;
		const byte Protocol_FeliCa = 0x06;

		//Speeds
		const byte Speed_106_kbps = 0x00;
		const byte Speed_212_kbps = 0x01;
		const byte Speed_424_kbps = 0x02;
		const byte Speed_848_kbps = 0x03;

		//Field
		const byte Field_Off = 0x00;
		const byte Field_On = 0x01;

		const int IOCTL_CCID_Reader_Escape_Command_Code = 3225264;

		const byte Tx_CRC_Enable = 0x01; //If =1 the CRC is added automatically to the RF request
		const byte Tx_Parity_Enable = 0x02; //If =1 the parity of the RF request is added automatically
		const byte Rx_CRC_Enable = 0x04; //If =1 the received CRC is removed from the response
		const byte Rx_Parity_Enable = 0x08; //If =1 the parity of the RF response is removed

		const byte Timeout_in_uS_byte4 = 0x00;
		const byte Timeout_in_uS_byte3 = 0x00;
		const byte Timeout_in_uS_byte2 = 0xFF;
		const byte Timeout_in_uS_byte1 = 0xFF;

		//These following constants are return expected from send/receive operation
		const int Return_Code_Success = 0x9000;
		/// <summary>
		/// Count of trailing bytes dropped from a transceive reply before its tag data is copied
		/// out; it is also part of the expected reply length for block and mailbox reads.
		/// </summary>
		const int numberofbytesaddedbyHID = 4;
		/// <summary>
		/// Index 4 is the first byte after the four header bytes StartHIDFrame writes; callers add
		/// a 0x00 there and overwrite it with the LC once the body is complete. In transceive
		/// replies, tag data is read from index 3, one before this.
		/// </summary>
		const int LCposition_in_Frame = 4;

		NativeMethods.SCARD_IO_REQUEST pioSendRequest;
		NativeMethods.SCARD_IO_REQUEST pioReceiveRequest;
		int hCard;

		public string TagUID = "";
		public bool EnableLogging = false;
		/// <summary>
		/// Holds the request while it is built and, after any exchange where SCardTransmit returns
		/// 0, the reply; only one request can be in progress per instance.
		/// </summary>
		List<byte> Frame;
		/// <summary>
		/// Receive buffer reused by every exchange; its 270-byte length caps how many reply bytes
		/// are requested.
		/// </summary>
		byte[] Recbuff = new byte[270];
		public string Sendframe = null;
		public string Responseframe = null;
		#endregion

		public HIDTransMode(int card, string sn, bool enablelogging)
		{
			TagUID = sn;
			hCard = card;
			Frame = new List<byte>();
			// An empty serial number selects protocol value 0 for both request structures, and any
			// other value selects 2; cbPciLength is the marshalled size of the structure in both
			// cases.
			if (sn == "")
			{
				pioSendRequest = new NativeMethods.SCARD_IO_REQUEST();
				pioSendRequest.dwProtocol = 0;
				pioSendRequest.cbPciLength = Marshal.SizeOf(typeof(NativeMethods.SCARD_IO_REQUEST));

				pioReceiveRequest = new NativeMethods.SCARD_IO_REQUEST();
				pioReceiveRequest.dwProtocol = 0;
				pioReceiveRequest.cbPciLength = Marshal.SizeOf(typeof(NativeMethods.SCARD_IO_REQUEST));
			}
			else
			{
				pioSendRequest = new NativeMethods.SCARD_IO_REQUEST();
				pioSendRequest.dwProtocol = 2;
				pioSendRequest.cbPciLength = Marshal.SizeOf(typeof(NativeMethods.SCARD_IO_REQUEST));

				pioReceiveRequest = new NativeMethods.SCARD_IO_REQUEST();
				pioReceiveRequest.dwProtocol = 2;
				pioReceiveRequest.cbPciLength = Marshal.SizeOf(typeof(NativeMethods.SCARD_IO_REQUEST));
			}

			EnableLogging = enablelogging;
		}

		/// <summary>
		/// Clears Frame and writes the four header bytes: CLA, INS, then P1 and P2 for transparent
		/// mode, or the two fixed bytes below for INS_OMNIKEY_Specific, where the P2 argument is
		/// ignored. Any other INS writes only CLA and INS.
		/// </summary>
		void StartHIDFrame(byte insCode, byte P2)
		{
			Frame.Clear();
			Frame.Add(CLA_Class);
			Frame.Add(insCode);
			if (insCode == INS_Transparent_Mode)
			{
				Frame.Add(P1_Transparent_Mode);
				Frame.Add(P2);//P2
			}
			else if (insCode == INS_OMNIKEY_Specific)
			{
				Frame.Add(0x07); //LC
				Frame.Add(0x6B); //Data 1-> proprietary APDUs are enabled in the reader. 
			}
		}

		/// <summary>
		/// Builds the 10-byte prefix that goes ahead of every ISO 15693 frame inside a transceive
		/// APDU. Byte 0 repeats P2_Transceive, byte 1 is 0, bytes 2 to 5 take the four timeout
		/// constants (00 00 FF FF), and bytes 6 to 9 stay 0; all ten count toward each caller's LC.
		/// </summary>
		byte[] Transceive_Header()
		{
			//This servers as the initial HID reader overhead prior to issuing any command
			byte[] Ret = Enumerable.Repeat((byte)0x00, 10).ToArray();
			Ret[0] = P2_Transceive;
			//0-> Short timeout value(0) or programed timeout value(!0)
			Ret[1] = 0; //RF off delay
			//2-> User defined (3 bytes)
			Ret[2] = Timeout_in_uS_byte4; //timeout in uS
			Ret[3] = Timeout_in_uS_byte3; //timeout in uS
			Ret[4] = Timeout_in_uS_byte2;
			Ret[5] = Timeout_in_uS_byte1;
			return Ret;
		}

		/// <summary>
		/// Appends the ISO 15693 part of a request: a flags byte (0x26 for inventory, 0x22
		/// otherwise), the command code, and for every non-inventory command the tag UID.
		/// GetSystemInfo, for example, adds 2 bytes plus the 8-byte UID that Inventory produces, 10
		/// in all, and callers build this into their fixed LC values.
		/// </summary>
		void AddGenericSTFrame(byte command)
		{
			byte addressedmode;
			//Command (to tag) Flags - Set Bit
			//Bit 1 - Protocol format
			//Bit 2,3 - Sub-carrier Frame Speed Selection
			//Bit 4,5 - Data Rate Selection
			//Bit 6,7,8 - Reserved for Future Uses 
			if (command == ST25Def.Inventory_CMD)
				addressedmode = 0x26;
			else
				addressedmode = 0x22;
			Frame.Add(addressedmode);
			Frame.Add(command);//ISO (0x1, 0x23,0xC3, 0x2B)
			if (command == ST25Def.Inventory_CMD)
				return;
			// Every command except inventory, the two read-multiple-blocks commands and system
			// info gets an extra 0x02 byte between the command code and the UID.
			if (command != ST25Def.Inventory_CMD && command != ST25Def.Read_Multiple_Blocks_CMD && command != ST25Def.Fast_Read_Multiple_Blocks_CMD && command != ST25Def.Get_System_Info_CMD)
				Frame.Add(0x02);
			// TagUID is a hex string. Reversing the decoded bytes undoes the reversal done in
			// Inventory, so a UID string taken from Inventory goes back out in the byte order the
			// tag returned.
			byte[] idbyte = HexConvert.HexStringToByteArray(TagUID);
			Array.Reverse(idbyte);
			for (int i = 0; i < idbyte.Length; i++)
				Frame.Add(idbyte[i]);
		}

		/// <summary>
		/// Sends Frame and classifies the reply, returning 0 on success or -1 on failure. A nonzero
		/// SCardTransmit result is logged and becomes -1. Otherwise Frame is replaced by the reply,
		/// whose last two bytes must form 0x9000; readersetting picks the extra check for replies
		/// longer than two bytes.
		/// </summary>
		int SendReceiveFrame(bool readersetting, int numberofbytesinresponse)
		{
			int status = -1;
			byte[] sendframe = Frame.ToArray();
			int bytesend = sendframe.Length;
			int bytereceived = Math.Min(numberofbytesinresponse, Recbuff.Length); //never more than the receive buffer holds
			Sendframe = BitConverter.ToString(Frame.ToArray()).Replace("-", "");

			if (readersetting)
				status = NativeMethods.SCardTransmit(hCard, ref pioSendRequest, ref sendframe[0], bytesend, ref pioReceiveRequest, ref Recbuff[0], ref bytereceived);
			else
				status = NativeMethods.SCardTransmit(hCard, ref pioSendRequest, ref sendframe[0], bytesend, ref pioReceiveRequest, ref Recbuff[0], ref bytereceived);

			// bytereceived goes in by reference and is then used as the number of valid bytes to
			// copy out of Recbuff.
			byte[] response = new byte[bytereceived];
			Array.Copy(Recbuff, response, bytereceived);

			Responseframe = BitConverter.ToString(response).Replace("-", "");

			//need to check the 2bytes of response
			if (status != 0)
			{
				if (EnableLogging)
					FailureLogging.Log(DateTime.Now.ToString() + ": Send Receive Frame Error: " + HexConvert.IntegerToHexString(status) + Environment.NewLine);
				status = -1;
			}
			else
			{
				//Read was successful now check the content of the frame for success
				Frame = response.ToList();

				// A reply shorter than two bytes skips every check, so status keeps the 0 returned
				// by SCardTransmit.
				if (Frame.Count >= 2)
				{
					// Status word from the last two bytes, high byte first: a reply ending 90 00
					// gives 0x9000.
					status = (Frame[Frame.Count - 2] << 8) | Frame[Frame.Count - 1];

					if (status == Return_Code_Success)
					{
						//Return code success achieved
						//Now process response
						if (Frame.Count > 2)
						{
							// Tag transceive replies pass only when index 2 is 0x00; the callers
							// then read tag data from index 3.
							if (!readersetting)
							{
								//Return code success and should contains some frame except just three bytes
								if (Frame.ElementAt(2) == 0x00)
									status = 0;
								else
								{
									//Should return 0x00 so fail anyway
									if (EnableLogging)
										FailureLogging.Log(DateTime.Now.ToString() + ": Send Receive Frame successful but something wrong with the frame: " + HexConvert.ByteArrayToHexString(Frame.ToArray()) + Environment.NewLine);
									status = -1;
								}
							}
							else if ((Frame.ElementAt(0) == 0xBD && Frame.ElementAt(1) == 0x00 && Frame.ElementAt(2) == 0x90 && Frame.ElementAt(3) == 0x00) //Get Data
								 || (Frame.ElementAt(0) == 0x9D && Frame.ElementAt(1) == 0x00 && Frame.ElementAt(2) == 0x90 && Frame.ElementAt(3) == 0x00) //Load
								 || (Frame.ElementAt(0) == 0xBD && Frame.ElementAt(1) == 0x03 && Frame.ElementAt(2) == 0x8E && Frame.ElementAt(3) == 0x01)) //Get
							{
								// Reader-setting replies longer than two bytes pass only when
								// their first four bytes match one of the three prefixes above.
								status = 0;
							}
							else
							{
								if (EnableLogging)
									FailureLogging.Log(DateTime.Now.ToString() + ": Send Receive Frame successful but something wrong with the frame: " + HexConvert.ByteArrayToHexString(Frame.ToArray()) + Environment.NewLine);
								status = -1;
							}
						}
						else
							status = 0;
					}
					else
					{
						//Something wrong with the frame response
						if (EnableLogging)
							FailureLogging.Log(DateTime.Now.ToString() + ": Send Receive Frame successful but something wrong with the frame: " + HexConvert.ByteArrayToHexString(Frame.ToArray()) + Environment.NewLine);
						status = -1;
					}
				}
			}
			return status;
		}

		//This API must be call for each request related with the reader but not involve with the Airlink frame
		int Manage_Transparent_Mode(byte onoff)
		{
			//onoff must be 6 (to enter into transparent mode) and 7 (to leave from transparent mode)
			int numberofbytesinreaderresponse = 2;
			StartHIDFrame(INS_Transparent_Mode, onoff);
			Frame.Add(0x01); //Lc
			Frame.Add(0x00); //Data
			int status = SendReceiveFrame(true, numberofbytesinreaderresponse);
			return status;
		}

		/// <summary>
		/// Like Manage_Transparent_Mode and Set_Protocol, this sends LC 0x01 and one data byte
		/// straight after the header and expects a bare two-byte status word. For example, FF 68 0E
		/// 02 01 01 switches the field on.
		/// </summary>
		int Manage_RF_Field(byte onoff)
		{
			int numberofbytesinreaderresponse = 2;
			StartHIDFrame(INS_Transparent_Mode, P2_Set_Field);
			Frame.Add(0x01); //Lc
			Frame.Add(onoff); //Data
			int status = SendReceiveFrame(true, numberofbytesinreaderresponse);
			return status;
		}

		int Set_Protocol(byte protocol)
		{
			int numberofbytesinreaderresponse = 2;
			StartHIDFrame(INS_Transparent_Mode, P2_Set_Protocol);
			Frame.Add(0x01); //Lc
			Frame.Add(protocol); //Data
			int status = SendReceiveFrame(true, numberofbytesinreaderresponse);
			return status;
		}

		int Set_Speed(byte txspeed, byte rxspeed)
		{
			int numberofbytesinreaderresponse = 2;
			StartHIDFrame(INS_Transparent_Mode, P2_Set_Speed);
			Frame.Add(0x03); //Lc
			Frame.Add(txspeed); //Data[0]
			Frame.Add(rxspeed); //Data[1]
			Frame.Add(0x00); //Data[2]
			int status = SendReceiveFrame(true, numberofbytesinreaderresponse);
			return status;
		}

		//These APIs are related with reader transparent mode and RF off/on
		public int Init()
		{
			// Runs five reader commands in order: enter transparent mode, field off, ISO 15693
			// protocol, 106 kbps both ways, field on. The first failure is logged and its status
			// returned, so the later steps are skipped.
			int status = -1;
			//Manage_Transparent_Mode: P2_Enter_Transparent_Mode
			status = Manage_Transparent_Mode(P2_Enter_Transparent_Mode); //Enter into Transparent mode
			if (status != 0)
			{
				if (EnableLogging)
					FailureLogging.Log(DateTime.Now.ToString() + ": Manage_Transparent_Mode: P2_Enter_Transparent_Mode Fail" + Environment.NewLine);
				return status;
			}

			//Manage_RF_Field: Field_Off
			status = Manage_RF_Field(Field_Off);
			if (status != 0)
			{
				if (EnableLogging)
					FailureLogging.Log(DateTime.Now.ToString() + ": Manage_RF_Field: Field_Off Fail" + Environment.NewLine);
				return status;
			}

			//Set_Protocol: Protocol_ISO_IEC_15693
			status = Set_Protocol(Protocol_ISO_IEC_15693); //ISO_IEC_15693
			if (status != 0)
			{
				if (EnableLogging)
					FailureLogging.Log(DateTime.Now.ToString() + ": Set_Protocol: Fail" + Environment.NewLine);
				return status;
			}
			//Set_Speed: Speed_106_kbps
			status = Set_Speed(Speed_106_kbps, Speed_106_kbps); //106kbps
			if (status != 0)
			{
				if (EnableLogging)
					FailureLogging.Log(DateTime.Now.ToString() + ": Set_Speed: Fail" + Environment.NewLine);
				return status;
			}
			//Manage_RF_Field: Field_On
			status = Manage_RF_Field(Field_On); //RF On
			if (status != 0)
				if (EnableLogging)
					FailureLogging.Log(DateTime.Now.ToString() + ": Manage_RF_Field:Field_On Fail" + Environment.NewLine);

			return status;
		}

		public int Release()
		{
			//Manage_Transparent_Mode: P2_Exit_Transparent_Mode
			int status = Manage_Transparent_Mode(P2_Exit_Transparent_Mode);
			//If Release fail do nothing
			if (status != 0)
				if (EnableLogging)
					FailureLogging.Log(DateTime.Now.ToString() + ": Manage_Transparent_Mode:P2_Exit_Transparent_Mode Fail" + Environment.NewLine);
			return status;
		}

		/// <summary>
		/// Reads the card-detection flag through a nested tag/length body. Each length byte counts
		/// everything after it: 0x08 after Root_ReaderInformationApi covers the eight bytes A0 06
		/// A4 04 A0 02 8E 00, and so on inward.
		/// </summary>
		public int Get_Sleep_Mode_Card_Detection(ref bool enabled)
		{
			int numberofbytesinreaderresponse = 7;
			StartHIDFrame(INS_OMNIKEY_Specific, 0x00);
			Frame.Add(0x00);
			Frame.Add(Root_ReaderInformationApi);
			Frame.Add(0x08);
			Frame.Add(SubBranch_ContactlessCommon);
			Frame.Add(0x06);
			Frame.Add(Branch_ContactlessSlotConfiguration);
			Frame.Add(0x04);
			Frame.Add(SubBranch_ContactlessCommon);
			Frame.Add(0x02);
			Frame.Add(Tag_SleepModeCardDetectionEnable);
			Frame.Add(0x00);
			// Replaces the 0x00 added at index 4 with the body length: ten bytes, from
			// Root_ReaderInformationApi through the 0x00 just before this line.
			Frame[LCposition_in_Frame] = 0x0A; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(true, numberofbytesinreaderresponse);
			if (status == 0)
			{
				// A 7-byte reply such as BD 03 8E 01 01 90 00 passes the third prefix check in
				// SendReceiveFrame. Index 4 holds the flag, and only 0x01 reads as enabled.
				enabled = (Frame.ElementAt(4) == 0x01);
				return status;
			}
			else
			{
				if (EnableLogging)
					FailureLogging.Log(DateTime.Now.ToString() + ": Get Sleep Mode Card Detection Fail" + Environment.NewLine);
				return status;
			}
		}

		/// <summary>
		/// Writes the same setting with Set_Value, so each nested length grows by one for the value
		/// byte (0x09, 0x07, 0x05, 0x03), followed by length 0x01 and the value 0x01 or 0x00.
		/// </summary>
		public int Set_Sleep_Mode_Card_Detection(bool enabled)
		{
			int numberofbytesinreaderresponse = 4;
			StartHIDFrame(INS_OMNIKEY_Specific, 0x00);
			Frame.Add(0x00);
			Frame.Add(Root_ReaderInformationApi);
			Frame.Add(0x09);
			Frame.Add(Set_Value);
			Frame.Add(0x07);
			Frame.Add(Branch_ContactlessSlotConfiguration);
			Frame.Add(0x05);
			Frame.Add(SubBranch_ContactlessCommon);
			Frame.Add(0x03);
			Frame.Add(Tag_SleepModeCardDetectionEnable);
			Frame.Add(0x01);
			if (enabled)
				Frame.Add(0x01);
			else
				Frame.Add(0x00);
			// Eleven body bytes, from Root_ReaderInformationApi through the value byte.
			Frame[LCposition_in_Frame] = 0x0B; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(true, numberofbytesinreaderresponse);
			return status;
		}

		/// <summary>
		/// Sends Tag_ApplySettings with an empty value (length 0x00) under
		/// Branch_ReaderConfigurationControl; the body is eight bytes, hence LC 0x08.
		/// </summary>
		public int ApplyReaderSettings()
		{
			int numberofbytesinreaderresponse = 4;
			StartHIDFrame(INS_OMNIKEY_Specific, 0x00);
			Frame.Add(0x00); //Data
			Frame.Add(Root_ReaderInformationApi);
			Frame.Add(0x06);
			Frame.Add(Set_Value);
			Frame.Add(0x04);
			Frame.Add(Branch_ReaderConfigurationControl);
			Frame.Add(0x02);
			Frame.Add(Tag_ApplySettings);
			Frame.Add(0x00);
			Frame[LCposition_in_Frame] = 0x08; //LC
			Frame.Add(0x00); //Data
			int status = SendReceiveFrame(true, numberofbytesinreaderresponse);
			return status;
		}

		//This API must be call for each request related with the reader and thiscontent the Airlink frame
		public int Inventory(ref List<string> taglist)
		{
			// Sends an ISO 15693 inventory inside a transceive APDU and, on success, appends at
			// most one UID hex string to taglist. LC 0x0D counts the 10-byte transceive header,
			// the flags and command bytes, and the 0x00 added after them.
			int numberofbytesinreaderresponse = 16;
			//For guidance how build the frame, I used this article https://www.nfcpro.org/technical-information/iso-15693-waveform/
			StartHIDFrame(INS_Transparent_Mode, P2_Transceive);
			Frame.Add(0x00);
			Frame.AddRange(Transceive_Header());
			AddGenericSTFrame(ST25Def.Inventory_CMD); //ISO15693-CMD
			Frame.Add(0x00); //maks slot?
			Frame[LCposition_in_Frame] = 0x0D; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(false, numberofbytesinreaderresponse);
			if (status == 0)
			{
				// A reply longer than 16 bytes adds nothing to taglist, although status stays 0.
				if (Frame.Count <= 16)
				{
					byte[] revfuid = new byte[8];
					// Copies indices 4 up to Count-4 into an 8-byte buffer. A full 16-byte reply
					// fills it exactly, and a shorter one leaves trailing zeros.
					for (int i = LCposition_in_Frame; i < Frame.Count - numberofbytesaddedbyHID; i++)
						revfuid[i - LCposition_in_Frame] = Frame.ElementAt(i);
					// The copied bytes are reversed before hex encoding, and AddGenericSTFrame
					// reverses them again when this string is used as TagUID.
					taglist.Add(HexConvert.ByteArrayToHexString(revfuid.Reverse().ToArray()));
				}
			}
			else if (EnableLogging)
				FailureLogging.Log(DateTime.Now.ToString() + ": Inventory:No tag found" + Environment.NewLine);
			return status;
		}

		public int GetMemorySize(ref byte BlockSize, ref uint Num_Blocks)
		{
			int numberofbytesinreaderresponse = 21;
			StartHIDFrame(INS_Transparent_Mode, P2_Transceive);
			Frame.Add(0x00);
			Frame.AddRange(Transceive_Header());
			AddGenericSTFrame(ST25Def.Get_System_Info_CMD); //ISO15693-CMD
			// LC 0x14 is 20: 10 header bytes, the flags and command bytes, and the 8-byte UID,
			// with no 0x02 byte for system info.
			Frame[LCposition_in_Frame] = 0x14; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(false, numberofbytesinreaderresponse);
			if (status == 0)
			{
				// Block size and block count are taken directly from reply indices 15 and 14, so
				// Num_Blocks receives only that one byte.
				BlockSize = Frame.ElementAt(15);
				Num_Blocks = Frame.ElementAt(14);
			}
			return status;
		}

		public int ReadBlocks(bool fastmode, uint startingblock, uint numberofblocks, ref byte[] data)
		{
			// Expects four bytes per block plus 3 plus the 4 trailing bytes: 2 blocks give 8 + 3 +
			// 4 = 15.
			int numberofbytesinreaderresponse = (int)(numberofblocks << 2) + 3 + numberofbytesaddedbyHID;
			StartHIDFrame(INS_Transparent_Mode, P2_Transceive);
			Frame.Add(0x00);
			Frame.AddRange(Transceive_Header());
			AddGenericSTFrame(fastmode ? ST25Def.Fast_Read_Multiple_Blocks_CMD : ST25Def.Read_Multiple_Blocks_CMD); //ISO15693-CMD
			// Both values are cast to byte, so only their low 8 bits are sent. The count goes out
			// as numberofblocks - 1, e.g. 1 for two blocks, and 0 blocks wraps to 0xFF.
			Frame.Add((byte)startingblock);
			Frame.Add((byte)(numberofblocks - 1));
			Frame[LCposition_in_Frame] = 0x16; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(false, numberofbytesinreaderresponse);
			if (status == 0)
			{
				// Copies indices 3 up to Count-4, Count-7 bytes in all. A full 15-byte reply for 2
				// blocks yields 8 bytes, so data must be at least that long.
				for (int i = LCposition_in_Frame - 1; i < Frame.Count - numberofbytesaddedbyHID; i++)
					data[i - (LCposition_in_Frame - 1)] = Frame.ElementAt(i);
			}
			return status;
		}

		public int ManageGPO(byte GPOvalue)
		{
			int numberofbytesinreaderresponse = 7;
			StartHIDFrame(INS_Transparent_Mode, P2_Transceive);
			Frame.Add(0x00);
			Frame.AddRange(Transceive_Header());
			AddGenericSTFrame(ST25Def.Manage_GPO_CMD); //ISO15693-CMD
			Frame.Add(GPOvalue);
			// LC 0x16 is 22: 10 header bytes, flags, command, 0x02, the 8-byte UID and the GPO
			// value.
			Frame[LCposition_in_Frame] = 0x16; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(false, numberofbytesinreaderresponse);
			return status;
		}

		public int PresentPassword(byte passwordnumber, string password)
		{
			//https://www.ti.com/lit/an/sllaa31/sllaa31.pdf
			int numberofbytesinreaderresponse = 7;
			StartHIDFrame(INS_Transparent_Mode, P2_Transceive);
			Frame.Add(0x00);
			Frame.AddRange(Transceive_Header());
			AddGenericSTFrame(ST25Def.Present_Password_CMD); //ISO15693-CMD
			Frame.Add(passwordnumber);
			byte[] pwbyte = HexConvert.HexStringToByteArray(password);
			Array.Reverse(pwbyte);
			for (int i = 0; i < pwbyte.Length; i++)
				Frame.Add(pwbyte[i]);
			// LC 30 covers 10 header bytes, 3 command bytes, the 8-byte UID, the password number
			// and 8 password bytes, so it matches only a password of 16 hex digits.
			Frame[LCposition_in_Frame] = 30; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(false, numberofbytesinreaderresponse);
			return status;
		}

		public int WritePassword(byte passwordnumber, string password)
		{
			//https://www.ti.com/lit/an/sllaa31/sllaa31.pdf
			int numberofbytesinreaderresponse = 7;
			StartHIDFrame(INS_Transparent_Mode, P2_Transceive);
			Frame.Add(0x00);
			Frame.AddRange(Transceive_Header());
			AddGenericSTFrame(ST25Def.Write_Password_CMD); //ISO15693-CMD
			Frame.Add(passwordnumber);
			byte[] pwbyte = HexConvert.HexStringToByteArray(password);
			Array.Reverse(pwbyte);
			for (int i = 0; i < pwbyte.Length; i++)
				Frame.Add(pwbyte[i]);
			Frame[LCposition_in_Frame] = 30; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(false, numberofbytesinreaderresponse);
			return status;
		}

		public int WriteMailbox(bool fastmode, byte[] message)
		{
			//https://www.ti.com/lit/ug/sllu091/sllu091.pdf
			int numberofbytesinreaderresponse = 7;
			StartHIDFrame(INS_Transparent_Mode, P2_Transceive);
			Frame.Add(0x00);
			Frame.AddRange(Transceive_Header());
			AddGenericSTFrame(fastmode ? ST25Def.Fast_Write_Mailbox_CMD : ST25Def.Write_Mailbox_CMD); //ISO15693-CMD
			// The tag receives the message length minus one, and an empty array gives 0xFF. LC is
			// 22 fixed bytes plus the message length, e.g. 32 for a 10-byte message.
			Frame.Add((byte)(message.Length - 1));
			for (int i = 0; i < message.Length; i++)
				Frame.Add(message[i]);
			Frame[LCposition_in_Frame] = (byte)(22 + message.Length); //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(false, numberofbytesinreaderresponse);
			return status;
		}

		public int ReadMailboxLength(bool fastmode, ref byte length)
		{
			//https://www.ti.com/lit/ug/sllu091/sllu091.pdf
			int numberofbytesinreaderresponse = 8;
			StartHIDFrame(INS_Transparent_Mode, P2_Transceive);
			Frame.Add(0x00);
			Frame.AddRange(Transceive_Header());
			AddGenericSTFrame(fastmode ? ST25Def.Fast_Read_Mailbox_Length_CMD : ST25Def.Read_Mailbox_Length_CMD); //ISO15693-CMD
			Frame[LCposition_in_Frame] = 0x15; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(false, numberofbytesinreaderresponse);
			if (status == 0)
			{
				// The length is the first tag data byte, at index 3.
				length = Frame.ElementAt(LCposition_in_Frame - 1);
			}
			return status;
		}

		/// <summary>
		/// Expects length + 4 + 4 reply bytes and copies indices 3 up to Count-4, i.e. length + 1
		/// bytes for a full reply: length 3 means 11 bytes expected and 4 copied into data. LC 0x17
		/// is the 21 fixed bytes plus pointer and length.
		/// </summary>
		public int ReadMailbox(bool fastmode, byte pointer, byte length, ref byte[] data)
		{
			//https://www.ti.com/lit/ug/sllu091/sllu091.pdf
			int numberofbytesinreaderresponse = length + 4 + numberofbytesaddedbyHID;
			StartHIDFrame(INS_Transparent_Mode, P2_Transceive);
			Frame.Add(0x00);
			Frame.AddRange(Transceive_Header());
			AddGenericSTFrame(fastmode ? ST25Def.Fast_Read_Mailbox_CMD : ST25Def.Read_Mailbox_CMD); //ISO15693-CMD
			Frame.Add(pointer);
			Frame.Add(length);
			Frame[LCposition_in_Frame] = 0x17; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(false, numberofbytesinreaderresponse);
			if (status == 0)
			{
				for (int i = LCposition_in_Frame - 1; i < Frame.Count - numberofbytesaddedbyHID; i++)
					data[i - (LCposition_in_Frame - 1)] = Frame.ElementAt(i);
			}
			return status;
		}

		public int ReadDynamicConfig(bool fastmode, byte pointer, ref byte data)
		{
			//https://www.ti.com/lit/ug/sllu091/sllu091.pdf
			int numberofbytesinreaderresponse = 8;
			StartHIDFrame(INS_Transparent_Mode, P2_Transceive);
			Frame.Add(0x00);
			Frame.AddRange(Transceive_Header());
			AddGenericSTFrame(fastmode ? ST25Def.Fast_Read_Dyn_Config_CMD : ST25Def.Read_Dyn_Config_CMD); //ISO15693-CMD
			Frame.Add(pointer);
			Frame[LCposition_in_Frame] = 0x16; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(false, numberofbytesinreaderresponse);
			if (status == 0)
			{
				// The configuration byte is the first tag data byte, at index 3; LC 0x16 is the 21
				// fixed bytes plus the pointer.
				data = Frame.ElementAt(LCposition_in_Frame - 1);
			}
			return status;
		}

		public int WriteDynamicConfig(bool fastmode, byte pointer, byte data)
		{
			//https://www.ti.com/lit/ug/sllu091/sllu091.pdf
			int numberofbytesinreaderresponse = 7;
			StartHIDFrame(INS_Transparent_Mode, P2_Transceive);
			Frame.Add(0x00);
			Frame.AddRange(Transceive_Header());
			AddGenericSTFrame(fastmode ? ST25Def.Fast_Write_Dyn_Config_CMD : ST25Def.Write_Dyn_Config_CMD); //ISO15693-CMD
			Frame.Add(pointer);
			Frame.Add(data);
			// LC 0x17 is the 21 fixed bytes plus pointer and value.
			Frame[LCposition_in_Frame] = 0x17; //LC
			Frame.Add(0x00);
			int status = SendReceiveFrame(false, numberofbytesinreaderresponse);
			return status;
		}
	}
}
