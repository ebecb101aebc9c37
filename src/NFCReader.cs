/*
 * Forwards connection, inventory, block reads and mailbox messages to one of two back ends,
 * FeigReader or HIDReader, chosen once in the constructor by whether the reader name contains
 * "FEIG". Tag content is read in two layouts: an NDEF TLV from block 1, which ReadNDEF parses into
 * NdefMessage, and a length-prefixed RMA chunk from RMA_Start_Block, which ReadRMA parses into
 * RMA. Each Read_ method runs one of these, which leaves its result in the shared NDEFMsg or
 * RMAData field, then picks one value from it, so every call rereads the tag. The Read_ methods
 * need an open connection, or they return null, an empty string or zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OBLAREN
{
    public class NFCReader
    {
        /// <summary>
        /// First block of the RMA chunk. ReadRMA takes the chunk length from this block and reads
        /// onward from it; it comes from the constructor argument, 64 by default.
        /// </summary>
        byte RMA_Start_Block;
        byte RMA_Last_Block;

        /// <summary>
        /// Parse result of the most recent successful ReadNDEF. A failed read leaves the previous
        /// message here, so callers use it only right after ReadNDEF has returned 0.
        /// </summary>
        NdefMessage NDEFMsg;
        /// <summary>
        /// Parse result of the most recent successful ReadRMA, under the same rule as NDEFMsg: it
        /// is valid only right after ReadRMA returned 0.
        /// </summary>
        RMA RMAData;

        /// <summary>
        /// Only one of hidreader and feigReader is built, by the constructor, and the other stays
        /// null. That is why members test feigreaderselected before touching either.
        /// </summary>
        HIDReader hidreader;
        FeigReader feigReader;
        /// <summary>
        /// Set only in the constructor, so an instance stays bound to one back end for its whole
        /// lifetime.
        /// </summary>
        bool feigreaderselected;

        /// <summary>
        /// On the FeigReader branch the list holds one entry in the same "FEIG &lt;number&gt;" form
        /// that ReaderName returns and its setter parses. On the HID branch the back end's own list
        /// is passed through.
        /// </summary>
        public List<string> AvailableReaders 
        {
            get
            {
                if (feigreaderselected)
                    return new List<string>() {"FEIG " + feigReader.Readername.ToString()};
                else
                    return hidreader.AvailableReaders;
            }
        }
        /// <summary>
        /// Unlike the Read_ methods, this does not check IsConnected first.
        /// </summary>
        public string TagSerialNumber { 
            get 
            {
                if (feigreaderselected)
                    return feigReader.TagSerialnumber;
                else
                    return hidreader.TagSerialnumber;
            }
        }
        public string ReaderName {
            get 
            { 
                if (feigreaderselected)
                    return "FEIG " + feigReader.Readername.ToString();
                else
                    return hidreader.Readername;
            }
            // Null or empty values are ignored. A value containing "FEIG" is cut down to its first
            // run of digits, so "FEIG 1234" sets 1234; with no digits the match is empty and
            // long.Parse throws FormatException. The value is routed by its own text, not by
            // feigreaderselected, so it must name the same kind of reader that the constructor
            // built.
            set 
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (value.Contains("FEIG"))
                    {
                        string nameonly = System.Text.RegularExpressions.Regex.Match(value, @"\d+").Value;
                        feigReader.Readername = long.Parse(nameonly);
                    }
                    else
                    {
                        hidreader.Readername = value;
                    }
                }
            }
        }
        /// <summary>
        /// The FeigReader branch has no logging switch here: reads report false and writes are
        /// dropped.
        /// </summary>
        public bool EnableLogging
        {
            get
            {
                if (feigreaderselected)
                    return false;
                else
                    return hidreader.EnableLogging;
            }
            set 
            {
                if (!feigreaderselected)
                    hidreader.EnableLogging = value;
            }
        }

        /// <summary>
        /// Create NFC reader
        /// </summary>
        /// <param name="readername">Name of Reader or empty to select the first available reader</param>
        /// <param name="RMA_Start_Block">Start of RMA blocks</param>
        /// <param name="RMA_Last_Block">End of RMA blocks</param>
        public NFCReader(string readername, byte RMA_Start_Block = 64, byte RMA_Last_Block = 87)
        {
            // An empty name goes to the HID branch. A null name throws NullReferenceException on
            // Contains before any reader is built. The same block range is handed to whichever
            // back end is created.
            if (readername.Contains("FEIG"))
            {
                feigReader = new FeigReader(readername, RMA_Start_Block, RMA_Last_Block);
                feigreaderselected = true;
            }
            else
            {
                hidreader = new HIDReader(readername, RMA_Start_Block, RMA_Last_Block);
                feigreaderselected = false;
            }

            // Stored after the back end is built. ReadRMA starts its reads from RMA_Start_Block.
            this.RMA_Start_Block = RMA_Start_Block;
            this.RMA_Last_Block = RMA_Last_Block;
        }
        /// <summary>
        /// List available readers
        /// </summary>
        /// <returns>Available readers</returns>
        public static List<string> GetAvailableReaders()
        {
            // A temporary HIDReader with no name and a zero block range is built only to
            // enumerate. The result does not depend on any instance or on the FeigReader branch.
            HIDReader reader = new HIDReader(null, 0, 0);
            return reader.ListReaders();
        }
        /// <summary>
        /// Connect to reader when RF field is active
        /// </summary>
        /// <returns>0</returns>
        public int ConnectReaderDoInventory()
        {
            // Returns 0 without re-initialising when already connected. Otherwise the back end's
            // code is returned as is, with no exception (unlike ConnectReader), so callers must
            // check it.
            if (IsConnected()) return 0;

            int ret;
            if (feigreaderselected)
                ret = feigReader.InitReaderDoInventory();
            else
                ret = hidreader.InitReaderDoInventory();
            return ret;
        }
        /// <summary>
        /// Connect to reader - returns if RF field is not yet active
        /// </summary>
        /// <returns>0</returns>
        public int ConnectReader()
        {
            // Being already connected counts as success and skips the back end.
            if (IsConnected()) return 0;

            int ret;
            if (feigreaderselected)
                ret = feigReader.InitReader();
            else
                ret = hidreader.InitReader();

            // Any nonzero init code becomes a plain Exception that does not carry the code, so
            // this method can only return 0.
            if (ret != 0) throw new Exception();
            return ret;
        }
        /// <summary>
        /// Do inventory - check if a tag is close the the reader
        /// </summary>
        /// <returns>-1 if no new tag found; 0 if tag found</returns>
        public int Inventory()
        {
            int ret;
            if (feigreaderselected)
            {
                // A positive FeigReader result is mapped to 0, and zero or negative to -1, so both
                // branches share the same 0/-1 meaning.
                ret = feigReader.Inventory();
                if (ret > 0) ret = 0;
                else ret = -1;
            }
            else
                ret = hidreader.Inventory();

            // Any nonzero code throws, including -1 for no tag. Callers therefore see 0 or an
            // exception, never -1.
            if (ret != 0) throw new Exception();
            return ret;
        }
        /// <summary>
        /// Disconnect reader
        /// </summary>
        /// <returns>0 if successful</returns>
        public int DisconnectReader()
        {
            int ret = -1;
            // Not being connected counts as success and returns 0 before any back end call.
            if (!IsConnected()) return 0;

            if (feigreaderselected)
                ret = feigReader.DisconnectReleaseReader();
            else if (hidreader.HIDconnactive)
                ret = hidreader.DisconnectReader();

            // A nonzero disconnect code throws a plain Exception.
            if (ret != 0) throw new Exception();
            return ret;
        }
        /// <summary>
        /// Release Reader
        /// </summary>
        /// <returns>0 if successful</returns>
        public int ReleaseReader()
        {
            int ret = -1;
            if (!IsConnected()) return 0;

            // The FeigReader branch uses the same DisconnectReleaseReader call as
            // DisconnectReader; only HID has a separate release step. When not connected, 0 is
            // returned with no back end call.
            if (feigreaderselected)
                ret = feigReader.DisconnectReleaseReader();
            else
                ret = hidreader.ReleaseReader();

            if (ret != 0) throw new Exception();
            return ret;
        }
        /// <summary>
        /// Check if reader is connected
        /// </summary>
        /// <returns>Connected status</returns>
        public bool IsConnected()
        {
            // Reports the active back end's connection flag. Both connect methods, both
            // disconnect/release methods and every Read_ method check it.
            if (feigreaderselected)
                return feigReader.FeigHIDconnactive;
            else
                return hidreader.HIDconnactive;
        }
        /// <summary>
        /// Disconnect and reconnect reader - work around if the reader stops responding
        /// </summary>
        void Reboot()
        {
            // ReadNDEF and ReadRMA use this as a single retry when a first block read looks wrong.
            // A failing disconnect throws out of here before reconnecting, and the one-second
            // sleep blocks the calling thread. The caller's following re-read decides whether the
            // retry worked.
            DisconnectReader();
            System.Threading.Thread.Sleep(1000);

            ConnectReaderDoInventory();
        }

        /// <summary>
        /// Read all NDEF data that can be included on the tag 
        /// </summary>
        /// <returns> Success Flag (-1/0) </returns>
        private int ReadNDEF()
        {
            // Blocks are four bytes. A first byte of 0xE1 in block 0 is the NDEF magic number of
            // an NFC Forum Type 2 capability container. Block 1 must start an NDEF TLV (type 0x03,
            // then a length byte), the value runs on into block 2 and later, and a 0xFE terminator
            // must follow before anything is parsed. ret stays -1 on every exit except a
            // successful parse.
            int ret = -1;
            byte[] data1;
            if (feigreaderselected)
            {
                // All NDEF reads here are unprotected with an empty password, unlike the RMA
                // reads, which pass the caller's password.
                data1 = feigReader.FeigReadBlocks(false, "", 0, 1);
            }
            else
            {
                data1 = hidreader.HIDReadBlocks(false, "", 0, 1);
            }
            // Any other reply length, including an empty reply, returns -1 with no reboot; only a
            // wrong first byte triggers the retry.
            if (4 == data1.Length)                                                     //4 bytes expected
            {
                // A first byte other than 0xE1 triggers one reboot and one re-read; a second
                // mismatch, or a re-read that returns no block, returns -1 without a further retry.
                if (0xE1 != data1[0])                                                  //must be an NDEF tag
                {                                                                      //If failing, reboot and read again
                    Reboot();                                                          //we want to do this once only
                    if (feigreaderselected)
                    {
                        data1 = feigReader.FeigReadBlocks(false, "", 0, 1);
                    }
                    else
                    {
                        data1 = hidreader.HIDReadBlocks(false, "", 0, 1);
                    }
                    if ((4 != data1.Length) || (0xE1 != data1[0]))                    //must be an NDEF tag
                        return ret;
                }

                byte[] data2;
                if (feigreaderselected)
                {
                    data2 = feigReader.FeigReadBlocks(false, "", 1, 1);
                }
                else
                {
                    data2 = hidreader.HIDReadBlocks(false, "", 1, 1);
                }
                // data2[0] is the TLV type, data2[1] its length, and data2[2..3] the first two
                // value bytes. The length is taken from that single byte, so it ranges from 0 to
                // 255.
                if ((4 == data2.Length) && (0x03 == data2[0]))                        //must be an A2W NDEF 
                {
                    uint num_bytes = data2[1];                                        //number of bytes in tlv-packet
                    uint count = 0;                                                   //counter for the ndef_dat array
                    uint blockBeginID = 2;                                            //byte index of the packet to read next 

                    if (1 == num_bytes)                                               //a non-empty packet holds at least the two bytes of this block
                        return ret;

                    // read all blocks of the ndef tlv-packet
                    byte[] ndef_dat = new byte[num_bytes];
                    byte[] dat = new byte[0];
                    int dat_len = dat.Length;
                    bool endmarkerfound = true;

                    if (0 < num_bytes)
                    {
                        ndef_dat[count++] = data2[2];
                        ndef_dat[count++] = data2[3];

                        int dat_id;
                        dat_id = 0;


                        // Blocks after block 1 = (length - 2) / 4 + 1. This always reaches at
                        // least one byte past the value, so the terminator usually arrives in the
                        // same reply. Example: length 20 leaves 18, 18 / 4 = 4, plus 1 gives 5
                        // blocks (20 bytes) from block 2, and dat[18] is checked. Lengths 0 and 1
                        // never reach here, so length - 2 cannot wrap.
                        uint num_blocks = (num_bytes - 2);
                        num_blocks = num_blocks / 4;
                        num_blocks++;
                        if (feigreaderselected)
                        {
                            dat = feigReader.FeigReadBlocks(false, "", blockBeginID, num_blocks);
                        }
                        else
                        {
                            dat = hidreader.HIDReadBlocks(false, "", blockBeginID, num_blocks);
                        }
                        dat_len = dat.Length;
                        // Moved past the requested range, so the fallback below reads the block
                        // right after it.
                        blockBeginID += num_blocks;

                        // Copies until the length is met or the reply runs out. Afterwards dat_len
                        // is the number of unused reply bytes, or -1 if the reply ran out first. A
                        // short reply leaves the tail of ndef_dat zero.
                        while ((count < num_bytes) && (0 < dat_len--))
                        {
                            ndef_dat[count++] = dat[dat_id++];
                        }

                        // True when at least one byte remains after the value; dat_id then points
                        // at that byte.
                        if (0 < dat_len--)
                        {
                            endmarkerfound = (0xFE == dat[dat_id]);
                        }
                        else
                        {
                            // end marker can be the first byte after another 4 byte block...

                            if (feigreaderselected)
                            {
                                dat = feigReader.FeigReadBlocks(false, "", blockBeginID, 1);
                            }
                            else
                            {
                                dat = hidreader.HIDReadBlocks(false, "", blockBeginID, 1);
                            }

                            // An empty reply counts as no terminator, so ret stays -1.
                            endmarkerfound = (0 < dat.Length) && (0xFE == dat[0]);
                        }
                    }

                    // Without the 0xFE terminator nothing is parsed. A parse exception is printed
                    // to the console and swallowed, which leaves ret at -1 and NDEFMsg unchanged.
                    if (endmarkerfound)
                    {
                        try
                        {
                            NDEFMsg = new NdefMessage(ndef_dat);

                            ret = 0;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.ToString());
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Get raw NDEF data
        /// </summary>
        /// <returns>Read NDEF raw data</returns>
        public byte[] Read_Ndef_RawData()
        {
            // Null when not connected, or when ReadNDEF fails for any reason, including a missing
            // terminator or a parse error.
            byte[] ndefraw = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                    ndefraw = NDEFMsg.rawData;
            }
            return ndefraw;
        }

        public List<NdefRecord> Read_Ndef_Records()
        {            
            // Null when not connected or when the NDEF read fails.
            List<NdefRecord> rl = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                    rl = NDEFMsg.recordList;
            }
            return rl;
        }

        public NdefRecord Read_Product_Details_Record()
        {
            // Only the first ProductDetailsRecord in message order is returned. Null covers both a
            // failed read and a message without such a record.
            NdefRecord pdr = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.ProductDetailsRecord)
                        {
                            pdr = rl[i];
                            break;
                        }
                    }
                }
            }
            return pdr;
        }
        public NdefRecord Read_Meter_Read_Record()
        {
            // Same search as Read_Product_Details_Record, but for the first MeterReadRecord.
            NdefRecord mr = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.MeterReadRecord)
                        {
                            mr = rl[i];
                            break;
                        }
                    }
                }
            }
            return mr;
        }

        public string Read_Ndef_Product_Details_Identifier()
        {
            // Each string getter does its own full NDEF read. Fetching several fields therefore
            // costs several tag reads, and the values can come from different reads if the tag
            // changes in between. The first ProductDetailsRecord payload is reparsed and the field
            // is decoded with Encoding.Default, whose code page depends on the runtime and system.
            string pdi = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.ProductDetailsRecord)
                        {
                            ProductDetailsRecord r = new ProductDetailsRecord(rl[i].Payload.GetRawData());
                            pdi = Encoding.Default.GetString(r.ProductDetailsIdentifier.ToArray());
                            break;
                        }
                    }
                }
            }
            return pdi;
        }
        public string Read_Ndef_Product_Type()
        {
            // Same path as Read_Ndef_Product_Details_Identifier, decoding ProductType instead. An
            // empty result does not tell a failed read from an empty field.
            string pt = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.ProductDetailsRecord)
                        {
                            ProductDetailsRecord r = new ProductDetailsRecord(rl[i].Payload.GetRawData());
                            pt = Encoding.Default.GetString(r.ProductType.ToArray());

                            break;
                        }
                    }
                }
            }
            return pt;
        }
        public string Read_Ndef_Product_Type_Version()
        {
            // Decodes ProductTypeVersion from a fresh read of the first ProductDetailsRecord;
            // empty on failure.
            string ptv = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.ProductDetailsRecord)
                        {
                            ProductDetailsRecord r = new ProductDetailsRecord(rl[i].Payload.GetRawData());
                            ptv = Encoding.Default.GetString(r.ProductTypeVersion.ToArray());

                            break;
                        }
                    }
                }
            }
            return ptv;
        }
        public string Read_Ndef_ID1()
        {
            // ID1 through ID4 share this shape: each call rereads the tag and decodes one field
            // from the first ProductDetailsRecord.
            string id1 = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.ProductDetailsRecord)
                        {
                            ProductDetailsRecord r = new ProductDetailsRecord(rl[i].Payload.GetRawData());
                            id1 = Encoding.Default.GetString(r.ID1.ToArray());
                            break;
                        }
                    }
                }
            }
            return id1;
        }
        public string Read_Ndef_ID2()
        {
            // Reads ID2 with its own tag read, independent of any earlier ID1 call.
            string id2 = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.ProductDetailsRecord)
                        {
                            ProductDetailsRecord r = new ProductDetailsRecord(rl[i].Payload.GetRawData());
                            id2 = Encoding.Default.GetString(r.ID2.ToArray());
                            break;
                        }
                    }
                }
            }
            return id2;
        }
        public string Read_Ndef_ID3()
        {
            // ID3 comes from a fresh read; empty on failure or when no ProductDetailsRecord
            // exists.
            string id3 = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.ProductDetailsRecord)
                        {
                            ProductDetailsRecord r = new ProductDetailsRecord(rl[i].Payload.GetRawData());
                            id3 = Encoding.Default.GetString(r.ID3.ToArray());
                            break;
                        }
                    }
                }
            }
            return id3;
        }
        public string Read_Ndef_ID4()
        {
            // ID4 follows the same path as the other ID getters.
            string id4 = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.ProductDetailsRecord)
                        {
                            ProductDetailsRecord r = new ProductDetailsRecord(rl[i].Payload.GetRawData());
                            id4 = Encoding.Default.GetString(r.ID4.ToArray());
                            break;
                        }
                    }
                }
            }
            return id4;
        }
        public string Read_Ndef_BoardID()
        {
            // BoardID comes from the first ProductDetailsRecord and is decoded with
            // Encoding.Default like the other text fields.
            string bid = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.ProductDetailsRecord)
                        {
                            ProductDetailsRecord r = new ProductDetailsRecord(rl[i].Payload.GetRawData());
                            bid = Encoding.Default.GetString(r.BoardID.ToArray());
                            break;
                        }
                    }
                }
            }
            return bid;
        }
        public string Read_Ndef_VariantID()
        {
            // VariantID is read the same way; the default empty string is also what a missing
            // record yields.
            string vid = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.ProductDetailsRecord)
                        {
                            ProductDetailsRecord r = new ProductDetailsRecord(rl[i].Payload.GetRawData());
                            vid = Encoding.Default.GetString(r.VariantID.ToArray());
                            break;
                        }
                    }
                }
            }
            return vid;
        }

        public string Read_Ndef_Meter_Read_Identifier()
        {
            // Meter fields come from the first MeterReadRecord, which is reparsed from its raw
            // payload on each call.
            string mr = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.MeterReadRecord)
                        {
                            MeterReadRecord r = new MeterReadRecord(rl[i].Payload.GetRawData());
                            mr = Encoding.Default.GetString(r.MeterReadIdentifier.ToArray());
                            break;
                        }
                    }
                }
            }
            return mr;
        }
        public string Read_Ndef_Meter_Volume()
        {
            // Volume is returned as decoded text, not as a number; any conversion is left to the
            // caller.
            string mv = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.MeterReadRecord)
                        {
                            MeterReadRecord r = new MeterReadRecord(rl[i].Payload.GetRawData());
                            mv = Encoding.Default.GetString(r.Volume.ToArray());

                            break;
                        }
                    }
                }
            }
            return mv;
        }

        public string Read_Ndef_Meter_Unit()
        {
            // Unit text from the first MeterReadRecord; empty on failure.
            string mu = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.MeterReadRecord)
                        {
                            MeterReadRecord r = new MeterReadRecord(rl[i].Payload.GetRawData());
                            mu = Encoding.Default.GetString(r.Unit.ToArray());

                            break;
                        }
                    }
                }
            }
            return mu;
        }
        public string Read_Ndef_Meter_DateTime()
        {
            // The DateTime bytes are decoded as text as they stand; no date parsing happens here.
            string mdt = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.MeterReadRecord)
                        {
                            MeterReadRecord r = new MeterReadRecord(rl[i].Payload.GetRawData());
                            mdt = Encoding.Default.GetString(r.DateTime.ToArray());

                            break;
                        }
                    }
                }
            }
            return mdt;
        }
        public string Read_Ndef_ChecksumString()
        {
            // Searches for the first record of type CRCRecord and parses its payload with
            // ChecksumRecord to get ChecksumString.
            string cs = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.CRCRecord)
                        {
                            ChecksumRecord r = new ChecksumRecord(rl[i].Payload.GetRawData());
                            cs = Encoding.Default.GetString(r.ChecksumString.ToArray());

                            break;
                        }
                    }
                }
            }
            return cs;
        }

        public ushort Read_Parse_Ndef_Checksum()   //Return 0 if no checksum value (not actuall input checksum but will break in any case if checksum invalid)
        {
            // cv stays 0 when not connected, when the read fails and when no CRCRecord exists, so
            // a stored value of 0 cannot be told apart from these cases.
            ushort cv = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadNDEF();
                if (ret == 0)
                {
                    List<NdefRecord> rl = NDEFMsg.recordList;
                    for (int i = 0; i < rl.Count; i++)
                    {
                        if (rl[i].RecordType == NdefRecord.SensusNdefRecordType.CRCRecord)
                        {
                            ChecksumRecord r = new ChecksumRecord(rl[i].Payload.GetRawData());
                            cv = r.ChecksumValue;

                            break;
                        }
                    }
                }
            }
            return cv;
        }

        /// <summary>
        /// Read RMA data - fetches the RMA payload that is located directly on the tag
        /// </summary>
        /// <returns>Success Flag (-1/0)</returns>
        private int ReadRMA(bool passwordprotected, string password)
        {
            // The chunk starts at RMA_Start_Block. Byte 1 of that first block is the total chunk
            // size in bytes, header block included, and the rest follows in consecutive blocks.
            // passwordprotected and password are passed to every block read.
            uint ChunkSize;
            int i = 0;
            uint start_id = RMA_Start_Block;
            byte[] rmaRawData = new byte[0];
            byte[] dat = new byte[0];

            int d_len = dat.Length;

            uint d_in = 0;

            int ret = -1;

            byte[] data;
            if (feigreaderselected)
            {
                data = feigReader.FeigReadBlocks(passwordprotected, password, start_id, 1);
            }
            else
            {
                data = hidreader.HIDReadBlocks(passwordprotected, password, start_id, 1);
            }
            // A reply that is not exactly four bytes returns -1 with no retry; only a zero size
            // triggers the reboot.
            if (4 == data.Length)
            {
                // A zero length is taken as an unresponsive reader; the reader is rebooted and the
                // block read once more, and a second zero, or a re-read that returns no block,
                // aborts with -1.
                if (data[1] != 0)
                {
                    ChunkSize = data[1];
                }
                else
                {
                    Reboot();
                    if (feigreaderselected)
                    {
                        data = feigReader.FeigReadBlocks(passwordprotected, password, start_id, 1);
                    }
                    else
                    {
                        data = hidreader.HIDReadBlocks(passwordprotected, password, start_id, 1);
                    }

                    if ((4 != data.Length) || (data[1] == 0))
                        return ret; //deader than dead -> boom
                    else
                    {

                        ChunkSize = data[1];
                    }
                }
                // Sizes below 4 are rejected because the header copy below always writes four
                // bytes into an array of ChunkSize bytes.
                if (ChunkSize < 4)
                    return ret;
                // Moves past the header block; the payload read starts at the next block.
                start_id++;

                rmaRawData = new byte[ChunkSize];

                // copy the first four bytes...
                while (i < 4)
                {
                    // The left-hand index is evaluated before the i++ on the right, so header byte
                    // n goes to slot n for n = 0..3.
                    rmaRawData[i] = data[i++];
                }

                // continue...
                uint blocks = (ChunkSize - 4) / 4;
                // Rounds the remaining bytes up to whole blocks. Example: size 28 leaves 24,
                // exactly 6 blocks from RMA_Start_Block + 1. Size 30 leaves 26, which is 6
                // remainder 2, so 7 blocks are read and only 26 of their 28 bytes are copied. Size
                // 4 asks for 0 blocks.
                if (((ChunkSize - 4) % 4) != 0)
                    blocks++;

                if (feigreaderselected)
                {
                    dat = feigReader.FeigReadBlocks(passwordprotected, password, start_id, blocks);
                }
                else
                {
                    dat = hidreader.HIDReadBlocks(passwordprotected, password, start_id, blocks);
                }

                d_len = dat.Length;
                start_id += blocks;                                 //increment the start_id by the amount of blocks previously read (that takes care of changing the range simply)

                // Copies until the chunk is full or the reply runs out; a short reply leaves the
                // tail of rmaRawData zero.
                while ((i < ChunkSize) && (0 < d_len--))
                {
                    rmaRawData[i++] = dat[d_in++];
                }

                // Parsing needs at least one byte from the follow-up read, so a size-4 chunk
                // parses only if a zero-block read still returns data. A parse exception goes to
                // the console and leaves ret at -1 and RMAData unchanged.
                if (dat.Length != 0)
                {
                    try
                    {
                        RMAData = new RMA(rmaRawData);

                        ret = 0;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                }

            }
            return ret;
        }

        /// <summary>
        /// Retrieves the raw RMA data
        /// </summary>
        /// <returns>RMA data</returns>
        public byte[] Read_RMA_RawData(bool passwordprotected, string password)
        {
            // Null when not connected or when the RMA read fails.
            byte[] RMARawdata = null;

            if (IsConnected())
            {
                // really constantly read NFC tags? what about saving the tag data
                // if the commands are to display the different discrete parts of the
                // record .... this is a bit inefficient, but at least it is current,
                // and we don't have to keep track if the data really is current or not.
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    RMARawdata = RMAData.RawData;
            }
            return RMARawdata;
        }
        public byte Read_RMA_MapRev(bool passwordprotected, string password)
        {
            // Each RMA getter rereads the whole chunk with the given password. The default of 0 is
            // returned both on failure and for a stored zero.
            byte mr = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    mr = RMAData.RMAMapRev;
            }
            return mr;
        }

        public byte Read_RMA_StorageSize(bool passwordprotected, string password)
        {
            // StorageSize from a fresh RMA read; 0 on failure.
            byte ss = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    ss = RMAData.RMAStorageSize;
            }
            return ss;
        }

        public ushort Read_RMA_Spare(bool passwordprotected, string password)
        {
            // Spare field, same path; 0 on failure.
            ushort sp = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    sp = RMAData.Spare;
            }
            return sp;
        }


        public ushort Read_RMA_NumOfResets(bool passwordprotected, string password)
        {
            // NumOfResets as parsed by RMA; 0 when not connected or when the read fails.
            ushort nof_resets = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    nof_resets = RMAData.NumOfResets;
            }
            return nof_resets;
        }

        public ushort Read_RMA_NumOfWDResets(bool passwordprotected, string password)
        {
            // NumOfWDResets from a fresh read. Its failure default of 0 is the same as a real zero
            // count.
            ushort nof_resets = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    nof_resets = RMAData.NumOfWDResets;
            }
            return nof_resets;
        }

        public List<ushort> Read_RMA_ResetReasons(bool passwordprotected, string password)
        {
            // ToList builds a new list on each call, so the caller can change it without touching
            // RMAData; null on failure.
            List<ushort> reasons = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    reasons = RMAData.ResetReasons.ToList();
            }
            return reasons;
        }

        public List<uint> Read_RMA_ResetTime(bool passwordprotected, string password)
        {
            // Holds the ResetTime values, copied by ToList into a new list; null on failure.
            List<uint> reasons = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    reasons = RMAData.ResetTime.ToList();
            }
            return reasons;
        }

        public uint Read_RMA_UpdateTime(bool passwordprotected, string password)
        {
            // RMAUpdateTime from a fresh read; 0 on failure.
            uint utime = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    utime = RMAData.RMAUpdateTime;
            }
            return utime;
        }

        public uint Read_RMA_SecondsBatActive(bool passwordprotected, string password)
        {
            // SecondsBatActive from a fresh read; 0 on failure.
            uint sba = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    sba = RMAData.SecondsBatActive;
            }
            return sba;
        }

        public uint Read_RMA_SecondsInstallation(bool passwordprotected, string password)
        {
            // SecondsInstallation, same path and default.
            uint si = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    si = RMAData.SecondsInstallation;
            }
            return si;
        }


        public uint Read_RMA_VolumeReading(bool passwordprotected, string password)
        {
            // VolumeReading is the numeric RMA field, whereas Read_Ndef_Meter_Volume returns text.
            uint vr = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    vr = RMAData.VolumeReading;
            }
            return vr;
        }


        public ulong Read_RMA_LifeTimeTotalizer(bool passwordprotected, string password)
        {
            // LifeTimeTotalizer as a ulong; 0 on failure.
            ulong ltt = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    ltt = RMAData.LifeTimeTotalizer;
            }
            return ltt;
        }


        public uint Read_RMA_SecondsTestTotalizerActive(bool passwordprotected, string password)
        {
            // SecondsTestTotalizerActive; 0 on failure.
            uint sta = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    sta = RMAData.SecondsTestTotalizerActive;
            }
            return sta;
        }


        public RMAPreDefinedAlarms Read_RMA_PreDefAlarmInfo(bool passwordprotected, string password)
        {
            // The parsed alarm object held by RMAData; null on failure.
            RMAPreDefinedAlarms pda = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    pda = RMAData.PreDefAlarmsInfo;
            }
            return pda;
        }

        public ulong Read_RMA_PreDefAlarmInfo_Raw(bool passwordprotected, string password)
        {
            // The same alarm field as a raw ulong; a failure default of 0 cannot be told from a
            // stored zero.
            ulong pda = 0;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    pda = RMAData.PreDefAlarmsInfo_Raw;
            }
            return pda;
        }

        public RMAUserDefinedAlarms Read_RMA_UserDefAlarmInfo(bool passwordprotected, string password)
        {
            // The user-defined alarm object; null on failure.
            RMAUserDefinedAlarms uda = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    uda = RMAData.UserDefAlarmsInfo;
            }
            return uda;
        }

        public IEnumerable<byte> Read_RMA_UserDefAlarmInfo_Raw(bool passwordprotected, string password)
        {
            // The raw bytes as RMAData exposes them, passed through without ToList; null on
            // failure.
            IEnumerable<byte> uda = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    uda = RMAData.UserDefAlarmsInfo_Raw;
            }
            return uda;
        }

        public string Read_RMA_AdapterFactoryID(bool passwordprotected, string password)
        {
            // Starts at null, so a failure yields null here, while Read_RMA_AdapterFWVersion
            // yields an empty string.
            string fid = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    fid = RMAData.AdapterFactoryID;
            }
            return fid;
        }

        public IEnumerable<byte> Read_RMA_AdapterFactoryID_Raw(bool passwordprotected, string password)
        {
            // Raw factory ID bytes; null on failure.
            IEnumerable<byte> fid = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    fid = RMAData.AdapterFactoryID_Raw;
            }
            return fid;
        }
        public string Read_RMA_AdapterFWVersion(bool passwordprotected, string password)
        {
            // Empty string on failure, unlike the null default of the factory ID getter.
            string fwv = "";

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    fwv = RMAData.AdapterFWVersion;
            }
            return fwv;
        }

        public IEnumerable<byte> Read_RMA_AdapterFWVersion_Raw(bool passwordprotected, string password)
        {
            // Raw firmware version bytes; null on failure.
            IEnumerable<byte> fwv = null;

            if (IsConnected())
            {
                int ret;
                ret = ReadRMA(passwordprotected, password);
                if (ret == 0)
                    fwv = RMAData.AdapterFWVersion_Raw;
            }
            return fwv;
        }

        /// <summary>
        /// Send message to Mailbox Interface
        /// </summary>
        /// <param name="message">Byte array of message to send to tag</param>
        /// <param name="timeout">Receiver timeout period</param>
        /// <returns>Return value byte array starting with the data field. First write block data then read block data. Error code in case of error.</returns>
        public byte[] SendMailboxMessage(byte[] message, TimeSpan timeout)
        {
            // Unlike the Read_ methods there is no IsConnected check. The back end fills rcvmsg
            // through ref and the method returns it, or null if the back end assigns nothing.
            byte[] rcvmsg = null;
            if (feigreaderselected)
            {
                feigReader.SendMessage(message, timeout, ref rcvmsg);  
            }
            else
            {
                hidreader.SendMessage(message, timeout, ref rcvmsg);
            }
            return rcvmsg;
        }

        /// <summary>
        /// Send Flexnet Serial Ping to Mailbox Interface.  Should return the firmware version if applicable FW.
        /// </summary>
        /// <returns>Return value byte array starting with the data field. First write block data then read block data. Error code in case of error.</returns>
        public byte[] SendMailbox_FlexNet_Serial_Ping(TimeSpan timeout)
        {
            // A fixed frame kept as hex text, converted to bytes on each call, then sent the same
            // way as SendMailboxMessage.
            string flexnet_serial_ping = "1B009C16000000000000000000000000000000000000000000005F3E";
            byte[] rcvmsg = null;
            if (feigreaderselected)
            {
                feigReader.SendMessage(Sensus.ByteArray.FromHexString(flexnet_serial_ping), timeout, ref rcvmsg);
            }
            else
            {
                hidreader.SendMessage(Sensus.ByteArray.FromHexString(flexnet_serial_ping), timeout, ref rcvmsg);
            }
            return rcvmsg;
        }

        /// <summary>
        /// Read message to Mailbox Interface.  Should only be used after above function.
        /// </summary>
        /// <returns>Return value as byte array containing received message</returns>
        public byte[] ReadMailboxMessage(TimeSpan timeout)
        {
            // Only receives; nothing is sent first, so it relies on an earlier send such as the
            // serial ping. rcvmsg stays null if the back end assigns nothing.
            byte[] rcvmsg = null;
            if (feigreaderselected)
            {
                feigReader.ReadMessage(timeout, ref rcvmsg);
            }
            else
            {
                hidreader.ReadMessage(timeout, ref rcvmsg);
            }
            return rcvmsg;
        }
    }
}
