/*
 * Drives a PC/SC smart-card reader and the tag in its field through the native SCard calls, and
 * hands tag-level work such as inventory, block reads, password checks and mailbox messages to an
 * HIDTransMode object. One context handle and one card handle live in fields that every connect
 * and disconnect method reads and overwrites, and the last native status sits in retCode. A caller
 * either runs InitReaderDoInventory, or InitReader followed by Inventory. On success, both leave a
 * fresh HIDTransMode bound to the card handle and the first inventoried tag as TagSerialnumber.
 * Block reads and mailbox exchanges then go through that object. DisconnectReader closes the card
 * handle and ReleaseReader the context.
 */
using FEDM.Core.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace OBLAREN
{
    internal class HIDReader
    {
        /// <summary>
        /// PC/SC context handle. 0 means none is held: ListReaders and InitReaderWithCard test for
        /// 0 before establishing one, and ReleaseReader sets it back to 0.
        /// </summary>
        private int hContext;
        /// <summary>
        /// Handle of the current reader connection, from either a shared (card) or a direct
        /// (reader-only) connect. The disconnect methods reset it to 0 only when the native call
        /// succeeds, and each new HIDTransMode is built on its value at that moment.
        /// </summary>
        private int hCard;
        /// <summary>
        /// Status of the most recent native call, shared by all helpers. The public methods shadow
        /// it with a local and map any nonzero code to -1.
        /// </summary>
        private int retCode;
        public string Readername;
        /// <summary>
        /// Filled by HIDTransMode.Inventory. Its first entry becomes TagSerialnumber, and it is
        /// emptied at the start of every inventory and whenever one fails.
        /// </summary>
        private List<string> tagList;

        private string tagserialnumber = "";
        private bool enablelogging = false;

        /// <summary>
        /// Null until an init or inventory has connected. The memory, block, password and mailbox
        /// methods dereference it directly, so one of those must have run first.
        /// </summary>
        private HIDTransMode Transmode = null;

        /// <summary>
        /// Block at which HIDReadBlocks presents the password before reading. The constructor
        /// overwrites both defaults.
        /// </summary>
        private byte RMA_Start_Block = 0x40;
        private byte RMA_Last_Block = 0x57;

        /// <summary>
        /// Becomes true after a successful connect and false after a successful disconnect or
        /// context release.
        /// </summary>
        public bool HIDconnactive = false;
        /// <summary>
        /// Snapshot of reader names taken in the constructor. SelectDevice checks Readername
        /// against it, so a reader attached later is not found until this list is reassigned.
        /// </summary>
        public List<string> AvailableReaders;

        /// <summary>
        /// Listing readers here also establishes the PC/SC context, so hContext is normally nonzero
        /// once the constructor returns.
        /// </summary>
        public HIDReader(string readername, byte startblock, byte lastblock)
        {
            Readername = readername;
            AvailableReaders = ListReaders();
            RMA_Start_Block = startblock;
            RMA_Last_Block = lastblock;
            tagList = new List<string>();
        }

        /// <summary>
        /// Setting a new serial replaces HIDTransMode with one bound to that serial and the current
        /// hCard. Setting the same serial again keeps the existing object, unless its TagUID is
        /// empty. Example: when DisconnectReader sets the serial to "", the new object carries
        /// hCard as it stands after the disconnect.
        /// </summary>
        public string TagSerialnumber
        {
            get { return tagserialnumber; }
            set
            {
                if ((tagserialnumber != value) || (Transmode.TagUID == "")) // the TagUID is empty after program start or stopped communication
                {
                    tagserialnumber = value;
                    Transmode = new HIDTransMode(hCard, tagserialnumber, EnableLogging);
                }
            }
        }
        /// <summary>
        /// Changing the flag also pushes it into the live HIDTransMode. Objects created later take
        /// the current value through their constructor argument.
        /// </summary>
        public bool EnableLogging
        {
            get { return enablelogging; }
            set
            {
                if (enablelogging != value)
                {
                    enablelogging = value;
                    if (Transmode != null)
                        Transmode.EnableLogging = value;
                }
            }
        }

        /// <summary>
        /// Uses system scope and stores the handle in hContext, overwriting any earlier one.
        /// </summary>
        private int EstablishContext()
        {
            retCode = NativeMethods.SCardEstablishContext(SCardScope.System, 0, 0, ref hContext);
            return retCode;
        }
        /// <summary>
        /// Uses the two-call pattern: the first SCardListReaders with a null buffer only reports
        /// the needed length, and the second fills a buffer of that size. Any nonzero status
        /// returns an empty list.
        /// </summary>
        public List<string> ListReaders()
        {
            int BufLen = 0;
            int position = 0;
            List<string> readerlist = new List<string>();
            string readername = "";

            retCode = (hContext == 0) ? EstablishContext() : 0; // establish context, or reuse the one already held
            if (retCode != 0) { return readerlist; }

            retCode = NativeMethods.SCardListReaders(hContext, null, null, ref BufLen);
            if (retCode != 0) { return readerlist; }

            byte[] buffer = new byte[BufLen];
            retCode = NativeMethods.SCardListReaders(hContext, null, buffer, ref BufLen);
            if (retCode != 0) { return readerlist; }

            // The buffer holds names of single-byte characters, each ended by a zero byte, with
            // one more zero after the last name. Example: bytes 'A','1',0,'B',0,0 give "A1" and
            // then "B". The outer loop stops on the zero that follows the terminator of "B".
            if (BufLen > 0)
            {
                while (buffer[position] != 0)
                {
                    while (buffer[position] != 0)
                    {
                        readername += ((char)buffer[position]).ToString();
                        position++;
                    }
                    readerlist.Add(readername);
                    readername = "";
                    position++;
                }
            }
            return readerlist;
        }
        /// <summary>
        /// Returns 0 only when Readername appears in the list taken at construction. With no
        /// readers listed, FirstOrDefault yields null, Contains fails, and -1 comes back.
        /// </summary>
        private int SelectDevice()
        {
            int retCode = -1;
            // An empty name selects the first available reader.
            if (string.IsNullOrEmpty(Readername))
                Readername = AvailableReaders.FirstOrDefault();
            if (AvailableReaders.Contains(Readername))
            {
                retCode = 0;
            }
            return retCode;
        }
        /// <summary>
        /// Shared mode with T0 or T1 lets the connect succeed only when a card answers. The loop
        /// makes three attempts and sleeps 500 ms after every failure, the last one included. A
        /// reader with no card therefore costs about 1.5 s before the last error code is returned.
        /// </summary>
        private int ConnectReaderWithCard()
        {
            int dwActiveProtocol = 0;
            //wait upto 1.5 sec
            for (int i = 0; i < 3; i++)
            {
                retCode = NativeMethods.SCardConnect(hContext, Readername, SCardShareMode.Shared, SCardProtocol.T0 | SCardProtocol.T1, out hCard, out dwActiveProtocol);
                if (retCode == 0)
                {
                    break;
                }
                Thread.Sleep(500);
            }
            return retCode;
        }
        private int DisconnectReaderWithCard()
        {
            // Leave asks the driver to do nothing to the card on disconnect. hCard is cleared only
            // on success, so a failed close keeps the handle available for another try.
            retCode = NativeMethods.SCardDisconnect(hCard, SCardDisposition.Leave);
            if (retCode == 0) hCard = 0;
            return retCode;
        }

        /// <summary>
        /// Direct mode with protocol 0 opens the reader itself, so this succeeds with no tag in the
        /// field. The negotiated protocol is discarded.
        /// </summary>
        private int ConnectReaderWithoutCard()
        {
            int dwActiveProtocol = 0;

            retCode = NativeMethods.SCardConnect(hContext, Readername, SCardShareMode.Direct, 0, out hCard, out dwActiveProtocol);
            return retCode;
        }
        /// <summary>
        /// Returns 0 without a native call when no handle is held, so callers can invoke it before
        /// any connect. It closes whatever hCard holds, shared or direct.
        /// </summary>
        private int DisconnectReaderWithoutCard() // only reader - no tag
        {
            if (hCard != 0)
            {
                retCode = NativeMethods.SCardDisconnect(hCard, SCardDisposition.Leave);
                if (retCode == 0) hCard = 0;
                return retCode;
            }
            return 0;
        }
        private int ReleaseContext()
        {
            retCode = NativeMethods.SCardReleaseContext(hContext);
            return retCode;
        }
        /// <summary>
        /// Keeps an existing context, checks the reader name, closes any open handle and reconnects
        /// in shared mode. It then builds and initialises a HIDTransMode with no serial. Every
        /// failure returns -1, and the native code appears only in the log.
        /// </summary>
        private int InitReaderWithCard()
        {
            int retCode = -1;

            if (hContext == 0)
            {
                retCode = EstablishContext(); // establish context
                if (retCode != 0)
                {
                    if (EnableLogging)
                        FailureLogging.Log(DateTime.Now.ToString() + ": EstablishContext Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                    retCode = -1;
                    return retCode;
                }
            }
            retCode = SelectDevice();
            if (retCode != 0)
            {
                retCode = -1;
            }
            else
            {
                DisconnectReaderWithoutCard(); // a handle still open is closed before it is replaced
                retCode = ConnectReaderWithCard();
                if (retCode != 0)
                {
                    if (EnableLogging)
                        FailureLogging.Log(DateTime.Now.ToString() + ": Connect Card Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                    retCode = -1;
                }
                else
                {
                    // Set before Transmode.Init, so it stays true when Init then fails.
                    HIDconnactive = true;
                    Transmode = new HIDTransMode(hCard, "", EnableLogging);
                    retCode = Transmode.Init();
                    if (retCode != 0)
                    {
                        if (EnableLogging)
                            FailureLogging.Log(DateTime.Now.ToString() + ": Transmode Init Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                        retCode = -1;
                    }
                }
            }
            return retCode;
        }
        /// <summary>
        /// Unlike the card variant, this always drops the held context and creates a new one before
        /// the reader check, then connects in direct mode. A failed release returns -1 and leaves
        /// hContext unchanged.
        /// </summary>
        private int InitReaderWithoutCard()
        {
            int retCode = -1;

            if (hContext != 0)
            {
                retCode = ReleaseContext(); // release context
                if (retCode != 0)
                {
                    if (EnableLogging)
                        FailureLogging.Log(DateTime.Now.ToString() + ": EstablishContext Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                    retCode = -1;
                    return retCode;
                }
            }
            retCode = EstablishContext(); // establish context
            if (retCode != 0)
            {
                if (EnableLogging)
                    FailureLogging.Log(DateTime.Now.ToString() + ": EstablishContext Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                retCode = -1;
            }
            else
            {
                retCode = SelectDevice();
                if (retCode != 0)
                {
                    retCode = -1;
                }
                else
                {
                    retCode = ConnectReaderWithoutCard();
                    if (retCode != 0)
                    {
                        if (EnableLogging)
                            FailureLogging.Log(DateTime.Now.ToString() + ": Connect Card Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                        retCode = -1;
                    }
                    else
                        HIDconnactive = true;
                }
            }
            return retCode;
        }

        /// <summary>
        /// Order matters: Transmode.Release runs first, and if it fails nothing is disconnected. A
        /// non-empty TagSerialnumber selects the shared-mode close and then clears the serial,
        /// which builds a new HIDTransMode on the updated hCard; the serial is cleared whether or
        /// not the close succeeded. Otherwise the reader-only close runs. HIDconnactive goes false
        /// only when the close succeeds.
        /// </summary>
        public int DisconnectReader()
        {
            int retCode = -1;

            if (Transmode != null)
            {
                retCode = Transmode.Release();
                if (retCode != 0)
                {
                    if (EnableLogging)
                        FailureLogging.Log(DateTime.Now.ToString() + ": Transmode Release error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                    retCode = -1;
                    return retCode;
                }
            }

            if (TagSerialnumber != "")
            {
                retCode = DisconnectReaderWithCard();
                TagSerialnumber = "";
            }
            else
                retCode = DisconnectReaderWithoutCard();
            
            if (retCode != 0)
            {
                if (EnableLogging)
                    FailureLogging.Log(DateTime.Now.ToString() + ": Disconnect card Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                retCode = -1;
            }
            else
                HIDconnactive = false;
            return retCode;
        }
        /// <summary>
        /// On success hContext is zeroed, so the next ListReaders or InitReaderWithCard establishes
        /// a new context. hCard is not changed here.
        /// </summary>
        public int ReleaseReader()
        {
            int retCode = -1;

            retCode = ReleaseContext(); 
            if (retCode != 0)
            {
                if (EnableLogging)
                    FailureLogging.Log(DateTime.Now.ToString() + ": release context Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                retCode = -1;
            }
            else
            {
                // The released context closed the card handle: the next connect starts anew.
                hContext = 0;
                HIDconnactive = false;
            }
            return retCode;
        }

        /// <summary>
        /// One-step path: connect with a card, then inventory. An inventory that succeeds but finds
        /// no tag still returns -1, and any inventory failure clears the serial and the list.
        /// Example: tags X and Y are found, so X becomes TagSerialnumber, which rebuilds
        /// HIDTransMode for X if it differs from the old serial.
        /// </summary>
        public int InitReaderDoInventory()
        {
            int retCode = -1;

            ClearTagList();

            retCode = InitReaderWithCard();
            if (retCode != 0)
            {
                if (EnableLogging)
                    FailureLogging.Log(DateTime.Now.ToString() + ": InitConnectCard Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                retCode = -1;
            }
            else
            {
                retCode = Transmode.Inventory(ref tagList);
                if ((retCode == 0) && (tagList.Count > 0))
                    TagSerialnumber = tagList[0];
                else
                {
                    if (EnableLogging)
                        FailureLogging.Log(DateTime.Now.ToString() + ": Transmode Inventory Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                    retCode = -1;

                    TagSerialnumber = "";
                    ClearTagList();
                }
            }

            return retCode;
        }
        /// <summary>
        /// Opens only a reader-only connection. Inventory must follow to reach a tag.
        /// </summary>
        public int InitReader()
        {
            int retCode = -1;

            retCode = InitReaderWithoutCard();
            if (retCode != 0)
            {
                if (EnableLogging)
                    FailureLogging.Log(DateTime.Now.ToString() + ": InitConnectCard Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                retCode = -1;
            }
            return retCode;
        }
        /// <summary>
        /// Second step after InitReader. The direct handle is closed, the same reader is reopened
        /// in shared mode, and a new HIDTransMode is built and initialised before the inventory. It
        /// neither selects a device nor establishes a context, so it relies on the context and
        /// Readername left by InitReader. Results are handled as in InitReaderDoInventory.
        /// </summary>
        public int Inventory()
        {
            int retCode = -1;

            ClearTagList();

            // Exception fix: SCARD_E_UNKNOWN_READER (0x80100009) | if the Live Monitor is enabled
            retCode = DisconnectReaderWithoutCard();
            if (retCode != 0)
            {
                if (EnableLogging)
                    FailureLogging.Log(DateTime.Now.ToString() + ": Connect Card Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                retCode = -1;
            }
            else
            {
                retCode = ConnectReaderWithCard();
                if (retCode != 0)
                {
                    if (EnableLogging)
                        FailureLogging.Log(DateTime.Now.ToString() + ": Connect Card Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                    retCode = -1;
                }
                else
                {
                    Transmode = new HIDTransMode(hCard, "", EnableLogging);
                    retCode = Transmode.Init();
                    if (retCode != 0)
                    {
                        if (EnableLogging)
                            FailureLogging.Log(DateTime.Now.ToString() + ": Transmode Init Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                        retCode = -1;
                    }
                    else
                    {
                        retCode = Transmode.Inventory(ref tagList);
                        if ((retCode == 0) && (tagList.Count > 0))
                            TagSerialnumber = tagList[0];
                        else
                        {
                            if (EnableLogging)
                                FailureLogging.Log(DateTime.Now.ToString() + ": Transmode Inventory Error: " + HexConvert.IntegerToHexString(retCode) + Environment.NewLine);
                            retCode = -1;

                            TagSerialnumber = "";
                            ClearTagList();
                        }
                    }
                }
            }
            return retCode;
        }

        /// <summary>
        /// tagList stays the same object, so the reference later passed to Inventory is reused.
        /// </summary>
        private void ClearTagList()
        {
            if (tagList != null)
                if (tagList.Count > 0)
                    tagList.Clear();
        }

        /// <summary>
        /// Passes straight through to HIDTransMode, and the values come back through the ref
        /// arguments.
        /// </summary>
        public void HIDGetMemorySize(ref byte BlockSize, ref uint Num_Blocks)
        {
            Transmode.GetMemorySize(ref BlockSize, ref Num_Blocks);
        }

        public byte[] HIDReadBlocks(bool passwordprotected, string password, uint startingblock, uint numberofblocks)
        {
            // The buffer is sized at four bytes per block, so a read of 6 blocks gives 24 bytes.
            // On any failure or exception an empty array is returned, as the FEIG tag handler
            // does, so callers can tell a failed read from a tag holding zeros.
            byte[] blocksdata = new byte[numberofblocks * 4];

            try
            {
                // The password is presented only when the read starts exactly at RMA_Start_Block
                // and the caller marks it protected. An empty password is replaced by
                // ST25Def.defaultpass, and a rejected password ends the call before any read.
                if ((startingblock == RMA_Start_Block) && passwordprotected)
                {
                    if (password == "")
                        password = ST25Def.defaultpass;

                    if (!PresentPassword(password)) return new byte[0];
                }
                // blocksdata goes in by ref, so the array that comes back can differ from the one
                // allocated above, which is why null is tested after the call.
                if (Transmode.ReadBlocks(false, startingblock, numberofblocks, ref blocksdata) != 0) return new byte[0];
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); return new byte[0]; }
            // A null result becomes four zero bytes, whatever block count was requested.
            if (blocksdata == null) { blocksdata = Enumerable.Repeat((byte)0x00, 4).ToArray(); }
            return blocksdata;
        }
        /// <summary>
        /// Presents the password as RF password 1. A nonzero status, or an exception written to the
        /// console, yields false.
        /// </summary>
        private bool PresentPassword(string password)
        {
            try
            {
                if (Transmode.PresentPassword((byte)ST25Def.Password.RFPassword1, password) == 0)
                {
                    return true;
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString() + Environment.NewLine); }
            return false;
        }

        /// <summary>
        /// Runs two polling phases, each with its own 1 s budget. ManageGPO with the RF interrupt
        /// setting is repeated until it returns 0. Then EH_Ctrl_Dyn is read until the read succeeds
        /// or shows the Vcc or field flag. The deadline is tested before the result, so an attempt
        /// that succeeds at 1000 ms or later still counts as a timeout. A 100 ms pause follows
        /// success.
        /// </summary>
        private bool WakeupChip()
        {
            int ret = -1;
            byte dynamicconfig = 0;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            while (true)
            {
                ret = Transmode.ManageGPO(ST25Def.GPO_RF_Interrupt); //change GPO
                if (stopwatch.ElapsedMilliseconds >= 1000) { stopwatch.Stop(); return false; }
                if (ret == 0) break;
            }
            
            stopwatch.Stop();
            stopwatch.Reset();
            stopwatch.Start();
            
            while (true)
            {
                ret = Transmode.ReadDynamicConfig(false, ST25Def.EH_Ctrl_Dyn, ref dynamicconfig); //wait for RF/Host connection
                if (stopwatch.ElapsedMilliseconds >= 1000) { stopwatch.Stop(); return false; }
                if ((ret == 0) || ((dynamicconfig & ST25Def.Flags_Vcc_ON) > 0) || ((dynamicconfig & ST25Def.Flags_Field_ON) > 0)) break;
            }
            
            stopwatch.Stop();
            stopwatch.Reset();

            Thread.Sleep(100);
            return true;
        }

        /// <summary>
        /// Reads the mailbox length, then that many bytes from offset 0 into a buffer one byte
        /// longer, and copies the buffer into recvmsg; each step is retried for up to 1 s. Example:
        /// a length of 10 gives 11-byte arrays. recvmsg is replaced by a zeroed array before the
        /// second read, so a timeout there still leaves the caller holding that new array.
        /// </summary>
        private bool ReadMsg(ref byte[] recvmsg)
        {
            int ret = -1;
            Stopwatch stopwatch = new Stopwatch();
            byte msglength = 0;

            stopwatch.Start();
            while (true)
            {
                ret = Transmode.ReadMailboxLength(false, ref msglength);
                if (stopwatch.ElapsedMilliseconds >= 1000) { stopwatch.Stop(); return false; }
                if (ret == 0) break;
            }
            stopwatch.Stop();
            stopwatch.Reset();

            byte[] tmpmsg = new byte[msglength + 1]; //last byte is crc
            recvmsg = new byte[msglength + 1];

            stopwatch.Start();
            while (true)
            {
                ret = Transmode.ReadMailbox(false, 0x00, msglength, ref tmpmsg);
                if (stopwatch.ElapsedMilliseconds >= 1000) { stopwatch.Stop(); return false; }
                if (ret == 0) break;
            }
            stopwatch.Stop();
            stopwatch.Reset();
            Array.Copy(tmpmsg, recvmsg, tmpmsg.Length);
            return true;
        }

        /// <summary>
        /// Retries the mailbox write for up to 1 s, then polls MB_Ctrl_Dyn for up to 1 s. That
        /// second loop ends on the first successful register read, whatever the flags, or on a
        /// failed read whose value has the RF put-message flag clear.
        /// </summary>
        private bool WriteMsg(byte[] msg)
        {
            int ret = -1;
            Stopwatch stopwatch = new Stopwatch();
            byte dynamicconfig = 0;

            //write message
            stopwatch.Start();
            while (true)
            {
                ret = Transmode.WriteMailbox(false, msg);
                if (stopwatch.ElapsedMilliseconds >= 1000) { stopwatch.Stop(); return false; }
                if (ret == 0) break;
            }
            stopwatch.Stop();
            stopwatch.Reset();

            //wait until transponder processed the message
            stopwatch.Start();
            while (true)
            {
                ret = Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref dynamicconfig); //Loop until CRC is calculated
                if (stopwatch.ElapsedMilliseconds >= 1000) { stopwatch.Stop(); return false; }
                if ((ret == 0) || ((dynamicconfig & ST25Def.Flags_RF_Put_MSG) == 0)) break;
            }
            stopwatch.Stop();
            stopwatch.Reset();
            return true;
        }

        /// <summary>
        /// Messages over 256 bytes return false with no device access. The chip is woken when the
        /// mailbox control register cannot be read or shows the mailbox disabled. With the mailbox
        /// enabled, a pending host message is read first and the new message is written. The
        /// register is then polled every 5 ms until the host put-message flag appears and ReadMsg
        /// succeeds, or until the timeout elapses.
        /// </summary>
        public bool SendMessage(byte[] message, TimeSpan timeout, ref byte[] recvmsg)
        {
            int ret = -1;
            byte dynamicconfig = 0;
            Stopwatch stopwatch = new Stopwatch();

            try
            {
                //check length
                if (message.Length <= 256)
                {
                    //check if RF is busy
                    ret = Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref dynamicconfig); //0x07 - 0x0D Register Modification to wait max 1sec for 256byte msg 2s, for 40 byte msg
                    if ((ret != 0) || ((dynamicconfig & ST25Def.Flags_MB_EN) == 0)) //RF idle?
                    //1. wake-up the chip - change to RF -> wait till mailbox disabled in config register -> activate RF by default, disconnect?
                    {
                        if (!WakeupChip())
                            goto exit;
                        // This loop waits only for a successful read, not for any flag. If the
                        // mailbox is still disabled afterwards, the check below fails and false is
                        // returned.
                        stopwatch.Start();
                        do
                        {
                            ret = Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref dynamicconfig);
                            if (stopwatch.ElapsedMilliseconds >= 1000)
                                goto exit;
                        } while (ret != 0); //waiting for the flag "disable"
                        stopwatch.Stop();
                        stopwatch.Reset();
                    }

                    if ((dynamicconfig & ST25Def.Flags_MB_EN) > 0) //and host mode not active?
                    //2. check RXRead and read if some message to be read - read the mail
                    {
                        // A message already waiting is drained into recvmsg, so the polling below
                        // does not take it for the response. The response read later replaces it.
                        if ((dynamicconfig & ST25Def.Flags_HOST_Put_MSG) > 0)
                            if (!ReadMsg(ref recvmsg))
                                goto exit;

                        //3. write message to the chip and activate RF
                        if (!WriteMsg(message))
                            goto exit;

                        stopwatch.Start();
                        do
                        {
                            // The 5 ms sleep paces the polling. Only the flag value is tested; the
                            // status code of the register read is not.
                            Thread.Sleep(5);
                            ret = Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref dynamicconfig);
                            if ((dynamicconfig & ST25Def.Flags_HOST_Put_MSG) > 0)
                            {
                                if (ReadMsg(ref recvmsg))
                                    return true;
                            }
                        } while ((!(stopwatch.ElapsedMilliseconds >= timeout.TotalMilliseconds)));
                        stopwatch.Stop();
                        stopwatch.Reset();
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); }
        //after x seconds we didn't get the response, stop RF and return false
        exit:
            if (stopwatch.IsRunning) { stopwatch.Stop(); }
            // Reached by every timeout, by an exception, by an oversized message, and by a mailbox
            // that stays disabled after waking. The stopwatch is stopped if a goto left it
            // running.
            return false;
        }

        /// <summary>
        /// Waits for a message flagged in the mailbox without sending anything or waking the chip.
        /// A failed register read or a disabled mailbox returns false at once. Otherwise each pass
        /// pauses 5 ms, re-reads the register and calls ReadMsg when the host put-message flag is
        /// set, repeating until the timeout. Example: a 200 ms timeout with no message allows at
        /// most about 40 passes.
        /// </summary>
        public bool ReadMessage(TimeSpan timeout, ref byte[] recvmsg)
        {
            int ret = -1;
            byte dynamicconfig = 0;
            Stopwatch stopwatch = new Stopwatch();
            try
            {
                stopwatch.Start();
                do
                {
                    ret = Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref dynamicconfig);
                    if ((ret != 0) || ((dynamicconfig & ST25Def.Flags_MB_EN) == 0)) goto exit; //RF busy -> return false

                    if ((dynamicconfig & ST25Def.Flags_MB_EN) > 0) //and host mode not active?
                    {
                        Thread.Sleep(5);
                        ret = Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref dynamicconfig);
                        if ((dynamicconfig & ST25Def.Flags_HOST_Put_MSG) > 0)
                        {
                            if (ReadMsg(ref recvmsg))
                                return true;
                        }
                    }
                } while (stopwatch.ElapsedMilliseconds < timeout.TotalMilliseconds);
                stopwatch.Stop();
                stopwatch.Reset();
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); }

        exit:
            if (stopwatch.IsRunning) { stopwatch.Stop(); }
            return false;
        }
    }
}
