/*
 * Drives a FEIG USB RFID reader to talk to one ST25DV-style ISO 15693 tag: it reads the tag's
 * blocks and exchanges messages through the tag's mailbox. USBInit scans USB and fills a sorted
 * map from device ID to connected ReaderModule, and the reader connect and disconnect callbacks
 * keep that map current. Inventory picks the module for devID, runs a tag inventory and hands the
 * first serial number to TagSerialnumber. That property builds the tag handler and the
 * OBIDTransMode frame builder. Block reads, passwords, memory size and the mailbox calls all go
 * through those two objects, so they need an inventory that found a tag. Mailbox waits poll the
 * tag in busy loops bounded by Stopwatch timeouts.
 */
using FEDM.Core;
using FEDM.Core.TagHandler;
using FEDM.Core.Utility;
using OBID;
using System;
using System.Collections;
using System.Collections.Generic;

using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;



namespace OBLAREN
{
    /// <summary>
    /// Implements FeUsbListener so the FeUsb instance created in USBInit can call OnConnectReader
    /// and OnDisConnectReader.
    /// </summary>
    class FeigReader : FeUsbListener
    {

        private UsbManager UsbPort;
        private FeUsb USBHandler;
        /// <summary>
        /// Keys are device IDs as long and values the ReaderModule connected for each; being
        /// sorted, IndexOfKey gives the position that GetByIndex expects.
        /// </summary>
        private SortedList map;
        /// <summary>
        /// Position of devID in map as set by IndexChanged; -1 when the ID is absent, which makes
        /// Inventory skip the reader, and 0 until IndexChanged first runs.
        /// </summary>
        private int idx;

        /// <summary>
        /// Module of the reader last inventoried; TagSerialnumber asks it for tag handlers and
        /// passes it to each new OBIDTransMode.
        /// </summary>
        private ReaderModule ActReader;
        private long devID;
        private Dictionary<string, TH_Base> tagList;
        private TH_ISO15693_STM_ST25DVxxK NfcTag;

        public bool FeigHIDconnactive
        {
            // True only while the last inventory left at least one tag in the list; ClearTagList
            // or an inventory with no tag makes it false.
            get { if (tagList != null && tagList.Count > 0) { return true; } else { return false; } }
        }

        private string tagserialnumber = "";
        /// <summary>
        /// FeigReadBlocks presents a password only when a read starts exactly at this block.
        /// </summary>
        private byte RMA_Start_Block = 64;
        private byte RMA_Last_Block = 87;

        /// <summary>
        /// Rebuilt for each new tag because every frame it sends carries that tag's UID.
        /// </summary>
        private OBIDTransMode Transmode;

        public long Readername { get { return devID; } set { devID = value; } }

        public FeigReader(string readername, byte startblock, byte lastblock)
        {
            // Only the first run of digits counts, so "Reader 12-3" gives 12.
            string numbersonly = Regex.Match(readername, @"\d+").Value;
            devID = long.Parse(numbersonly);
            RMA_Start_Block = startblock;
            RMA_Last_Block = lastblock;
        }

        //  tag serialnumber (6 hex bytes) upon 1st tag detection
        //  creates tag handler for the tag and tag mode handler also
        public string TagSerialnumber
        {
            get { return tagserialnumber; }
            set
            {
                // The tag handler and frame builder are rebuilt when the serial changes, and when
                // the inventory gave the same tag another handler, as on a reader module
                // connected anew.
                if ((tagserialnumber != value) || (NfcTag != ActReader.ITag.GetTagHandler(value)))
                {
                    tagserialnumber = value;
                    NfcTag = (TH_ISO15693_STM_ST25DVxxK)ActReader.ITag.GetTagHandler(value);

                    Transmode = new OBIDTransMode(ActReader, TagSerialnumber);
                }

            }
        }

        public int InitReaderDoInventory()
        {
            int errcode = -1;
            USBInit();
            // Inventory returns the tag count, so one or more tags maps to 0, and no tag or no
            // selected reader maps to -1.
            errcode = Inventory();
            if (errcode > 0)
            {
                errcode = 0;
            }
            else
            {
                errcode = -1;
            }
            return errcode;
        }

        public int InitReader()
        {
            USBInit();
            // Always reports success; scan and connect failures are only written to the console.
            return 0;
        }

        public int Inventory()
        {
            int returnval = 0;
            ClearTagList();
            // idx is -1 after IndexChanged chose an ID not in the map; ContainsKey also catches a
            // reader removed since then.
            if (idx != -1 && map.ContainsKey(devID))
            {
                ReadActiveReader(devID);
                returnval = tagList.Count;
            }
            return returnval;
        }

        public int DisconnectReleaseReader()
        {
            int errcode = 0;
            // The module leaves map, so a later Inventory finds no reader until USBInit or a
            // connect event adds it again; the method always returns 0.
            RemoveDevice(devID);
            ClearTagList();
            // With the serial cleared, the next serial assigned differs and rebuilds the tag
            // handler and Transmode.
            tagserialnumber = "";
            return errcode;
        }

        /// <summary>
        /// The reader map is rebuilt on every call, so readers connected earlier are disconnected,
        /// dropped and added again from a fresh scan. The USB listeners are registered once.
        /// </summary>
        private void USBInit()
        {
            long devid = 0;
            UsbPort = UsbManager.Instance;
            if (map != null)
            {
                // ToList copies the keys first because RemoveDevice deletes entries from map while
                // this loop runs.
                foreach (long id in map.Keys.Cast<long>().ToList())
                {
                    RemoveDevice(id);
                }
            }
            map = new SortedList();
            if (USBHandler == null)
            {
                USBHandler = new FeUsb();
                USBHandler.AddEventListener(0, this, (int)FeUsbEventCode.ReaderConnect);
                USBHandler.AddEventListener(0, this, (int)FeUsbEventCode.ReaderDisconnect);
            }
            try
            {
                // Scan errors are only logged; the loop below still adds whatever the scan list
                // holds.
                UsbPort.Scan(15);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            for (int i = 0; i < UsbPort.GetScanList().Count; i++)
            {

                devid = UsbPort.GetScanList().ElementAt(i).deviceID;
                AddDevice(devid);
            }
        }

        public void OnConnectReader(int DeviceHdl, long DeviceID)
        {
            // Called by FeUsb when a reader is plugged in; the new reader is connected and added
            // to map.
            AddDevice(DeviceID);
        }

        public void OnDisConnectReader(int DeviceHdl, long DeviceID)
        {
            RemoveDevice(DeviceID);
        }

        private void AddDevice(long DeviceID)
        {
            // A local shadows the ActReader field, so adding a device never changes the active
            // module.
            ReaderModule ActReader = new ReaderModule();
            try
            {
                ActReader.IPort.ConnectUSB((uint)DeviceID);
                // A failed connect throws before Add, so map holds only modules whose ConnectUSB
                // returned; a duplicate ID makes Add throw, which is logged, and the first module
                // stays.
                map.Add(DeviceID, ActReader);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        private void RemoveDevice(long DeviceID)
        {
            try
            {
                // ID 0 is skipped without touching map.
                if (DeviceID != 0)
                {
                    ReaderModule ActReader;

                    // A missing ID gives -1 here and GetByIndex then throws, which the outer catch
                    // logs, leaving map unchanged.
                    int idx = map.IndexOfKey(DeviceID);
                    ActReader = (ReaderModule)map.GetByIndex(idx);


                    try
                    {
                        if (ActReader.IPort.IsConnected())
                        {
                            ActReader.IPort.DisConnect();
                        }
                        //here we will do a scan to keep the current readers in the scan list active.
                        UsbPort.Scan(15);
                    }
                    catch (FeException ex)
                    {
                        // An FeException from the disconnect or the scan is logged with its text,
                        // and removal still goes on below.
                        Console.WriteLine("Error {0}: {1}\n", ex.ErrorCode, ErrorCode.GetErrorText(ex.ErrorCode));
                        if (ex.StatusCode != 0)
                        {
                            Console.WriteLine("Status {0}: {1}\n", ex.StatusCode, ex.StatusText);
                        }

                    }
                    // Reached after a failed disconnect too, so the entry leaves map either way.
                    map.Remove(DeviceID);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        public void IndexChanged(string idstring)
        {
            // long.Parse throws on a non-numeric string before devID or idx change.
            devID = long.Parse(idstring);
            // -1 when the ID is not in map.
            idx = map.IndexOfKey(devID);
        }

        private void ReadActiveReader(long DeviceID)
        {
            string[] serialNumbers = new string[] { };

            int idx = map.IndexOfKey(DeviceID);
            // Sets the field, not a local, so later handler lookups and the Transmode built in
            // TagSerialnumber use this reader.
            ActReader = (ReaderModule)map.GetByIndex(idx);

            try
            {
                ActReader.IHmTable.SetSize(25);
                // Replaces tagList with the inventory result, keyed by tag serial number.
                tagList = ActReader.ITag.Inventory(true, 0, 1);

                serialNumbers = new string[tagList.Count];
                if (tagList.Count > 0)
                {

                    for (int i = 0; i < tagList.Count; i++)
                    {
                        serialNumbers[i] = tagList.ElementAt(i).Key;
                    }

                    // Only the first key is used; with several tags in the field, the Dictionary's
                    // enumeration order picks which one.
                    TagChanged(serialNumbers);

                }
                else
                {
                    ClearTagList();
                }
            }
            catch (Exception e)
            {
                // On an exception tagList keeps what it held, which Inventory had just cleared.
                Console.WriteLine(e.ToString());
            }
        }

        private void TagChanged(string[] serialNumber)
        {
            // Assigning through the property rather than the field is what triggers the handler
            // and Transmode rebuild.
            TagSerialnumber = serialNumber[0];
        }

        private void ClearTagList()
        {
            // The null check lets this run before the first inventory.
            if (tagList != null && tagList.Count > 0)
            {
                tagList.Clear();
            }
        }

        public void FeigGetMemorySize(ref byte BlockSize, ref uint Num_Blocks)
        {
            // Needs Transmode, so a prior Inventory must have found a tag.
            Transmode.GetMemorySize(ref BlockSize, ref Num_Blocks);
        }

        /// <summary>
        /// The buffer holds 4 bytes per block, so 3 blocks give 12 bytes. A failed password or an
        /// exception returns an empty array.
        /// </summary>
        public byte[] FeigReadBlocks(bool passwordprotected, string password, uint startingblock, uint numberofblocks)
        {
            byte[] data = new byte[numberofblocks * 4];

            try
            {
                // Only a read starting at RMA_Start_Block, 64 by default, presents a password; any
                // other start block reads without one.
                if ((startingblock == RMA_Start_Block) && passwordprotected)
                {
                    if (password == "")
                    {
                        password = ST25Def.defaultpass; // NA2WVersions 1 & 2 use a constant state table memory with NULL passwords
                    }
                    // A rejected password returns an empty array rather than partial data.
                    if (!PresentPassword(password))
                    {
                        return new byte[0];
                    }
                }

                // The out parameter replaces the buffer allocated above, and a nonzero result
                // returns it straight away.
                if (NfcTag.ReadMultipleBlocks(startingblock, numberofblocks, out uint blocksRead, out data) != 0)
                {
                    return data;
                }
            }

            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return new byte[0];
            }


            if (data == null)
            {
                data = Enumerable.Repeat((byte)0, 4).ToArray(); // zero out to be compatible with NA2W legacy code that just blanks out the faulty/empty data after  6 retries
            }

            return data;
        }

        private bool PresentPassword(string password)
        {
            try
            {
                // Uses RF password 1; status 0 from Transmode means the tag accepted it, and any
                // other status or an exception gives false.
                if (Transmode.PresentPassword((byte)ST25Def.Password.RFPassword1, password) == 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString() + System.Environment.NewLine);
            }
            return false;
        }

        /// <summary>
        /// Sends ManageGPO with the RF interrupt value, retrying for up to 1000 ms, then polls the
        /// EH_Ctrl_Dyn register for up to 1000 ms and pauses 100 ms; a timeout in either step
        /// returns false.
        /// </summary>
        private bool WakeupChip()
        {
            int errcode;
            byte TagSysInfoDynCfg = 0;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // The empty loop body makes this a busy retry: ManageGPO returns 0 on success, so the
            // loop ends at the first success or at 1000 ms.
            while ((errcode = Transmode.ManageGPO(ST25Def.GPO_RF_Interrupt)) != 0 && sw.ElapsedMilliseconds < 1000)
            {
            }
            // Reaching 1000 ms counts as failure even if the last call succeeded at that moment.
            if (sw.ElapsedMilliseconds >= 1000)
            {
                sw.Stop();
                return false;
            }
            else
            {
                sw.Stop();
                sw.Reset();
                sw.Start();
                // The loop goes on only while the read fails and both the Vcc and field flags are
                // clear in the last value read; a successful read or either flag ends it.
                while ((errcode = Transmode.ReadDynamicConfig(false, ST25Def.EH_Ctrl_Dyn, ref TagSysInfoDynCfg)) != 0
                && (TagSysInfoDynCfg & ST25Def.Flags_Vcc_ON) == 0 && (TagSysInfoDynCfg & ST25Def.Flags_Field_ON) == 0
                && sw.ElapsedMilliseconds < 1000)
                {
                }
                if (sw.ElapsedMilliseconds >= 1000)
                {
                    sw.Stop();
                    return false;
                }
                sw.Stop();
                sw.Reset();
                // Fixed pause before the caller touches the mailbox.
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Reads the mailbox length, then the mailbox from offset 0, each step retried for up to
        /// 1000 ms.
        /// </summary>
        private bool ReadMsg(ref byte[] recvmsg)
        {
            int errcode;
            Stopwatch sw = new Stopwatch();
            byte len = 0;
            sw.Start();
            while ((errcode = Transmode.ReadMailboxLength(false, ref len)) != 0 && sw.ElapsedMilliseconds < 1000)
            {
            }
            if (sw.ElapsedMilliseconds >= 1000)
            {
                sw.Stop();
                return false;
            }
            else
            {
                sw.Stop();
                sw.Reset();
                // Both buffers are one byte longer than len; with len 9 they hold 10 bytes,
                // matching the 10 bytes ReadMailbox copies from a 13-byte response.
                byte[] data = new byte[len + 1];
                recvmsg = new byte[len + 1];
                sw.Start();
                while ((errcode = Transmode.ReadMailbox(false, 0, len, ref data)) != 0 && sw.ElapsedMilliseconds < 1000)
                {
                }
                if (sw.ElapsedMilliseconds >= 1000)
                {
                    sw.Stop();
                    return false;
                }
                else
                {
                    sw.Stop();
                    sw.Reset();
                    // recvmsg is a fresh array, so the caller's earlier array is replaced, not
                    // filled.
                    Array.Copy(data, 0, recvmsg, 0, data.Length);
                    return true;
                }
            }
        }

        /// <summary>
        /// Writes msg with retries for up to 1000 ms, then polls MB_Ctrl_Dyn for up to 1000 ms;
        /// either timeout returns false.
        /// </summary>
        private bool WriteMsg(byte[] msg)
        {
            int errcode;
            Stopwatch sw = new Stopwatch();
            byte TagHMStatus = 0;
            sw.Start();
            while ((errcode = Transmode.WriteMailbox(false, msg)) != 0 && sw.ElapsedMilliseconds < 1000)
            {
            }
            if (sw.ElapsedMilliseconds >= 1000)
            {
                sw.Stop();
                return false;
            }
            else
            {
                sw.Stop();
                sw.Reset();
                sw.Start();
                // The loop goes on only while the read fails and RF_Put_MSG is set in the last
                // value read.
                while ((errcode = Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref TagHMStatus)) != 0
                && (TagHMStatus & ST25Def.Flags_RF_Put_MSG) != 0
                && sw.ElapsedMilliseconds < 1000)
                {
                }
                if (sw.ElapsedMilliseconds >= 1000)
                {
                    sw.Stop();
                    return false;
                }
                else
                {
                    sw.Stop();
                    sw.Reset();
                    return true;
                }
            }
        }

        public bool SendMessage(byte[] message, TimeSpan timeout, ref byte[] recvmsg)
        {
            int errcode;
            byte TagHMStatus = 0;
            Stopwatch sw = new Stopwatch();
            try
            {
                // Messages over 256 bytes return false without touching the tag; WriteMailbox
                // sends Length - 1 in one byte, so 256 still fits as 255.
                if (message.Length <= 256)
                {
                    // The mailbox must be enabled; when the status read fails or MB_EN is clear,
                    // the chip is woken and the status re-read until a read succeeds within 1000
                    // ms.
                    if ((errcode = Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref TagHMStatus)) != 0
                    || (TagHMStatus & ST25Def.Flags_MB_EN) == 0)
                    {
                        if (WakeupChip())
                        {
                            sw.Start();
                            do
                            {
                                errcode = Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref TagHMStatus);
                                if (sw.ElapsedMilliseconds >= 1000)
                                {
                                    sw.Stop();
                                    return false;
                                }
                            } while (errcode != 0);
                            sw.Stop();
                            sw.Reset();
                        }
                        else
                        {

                            return false;
                        }
                    }
                    // If MB_EN is still clear after the wakeup, nothing is written and false is
                    // returned.
                    if ((TagHMStatus & ST25Def.Flags_MB_EN) != 0)
                    {
                        // A message the host already left is read first so the mailbox is free;
                        // recvmsg holds it until a reply overwrites it.
                        if ((TagHMStatus & ST25Def.Flags_HOST_Put_MSG) != 0)
                        {
                            if (!ReadMsg(ref recvmsg))
                            {
                                return false;
                            }
                        }
                        if (!WriteMsg(message))
                        {
                            return false;
                        }
                        // Polls every 5 ms until the host puts a reply or the caller's timeout
                        // passes; a failed ReadMsg only keeps the polling going.
                        sw.Start();
                        do
                        {
                            Thread.Sleep(5);
                            // The status is tested whether or not this read succeeded; a failed
                            // read leaves TagHMStatus at its last value.
                            errcode = Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref TagHMStatus);
                            if ((TagHMStatus & ST25Def.Flags_HOST_Put_MSG) != 0)
                            {
                                if (ReadMsg(ref recvmsg))
                                {
                                    return true;
                                }
                            }
                        } while (sw.ElapsedMilliseconds < timeout.TotalMilliseconds);
                        sw.Stop();
                        sw.Reset();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            // Stops the watch on paths that left the try through an exception.
            if (sw.IsRunning) { sw.Stop(); }
            return false;
        }

        /// <summary>
        /// Waits up to timeout for a host message without writing one, ending early with false when
        /// the status read fails or the mailbox is disabled.
        /// </summary>
        public bool ReadMessage(TimeSpan timeout, ref byte[] recvmsg)
        {
            int errcode;
            byte TagHMStatus = 0;
            Stopwatch sw = new Stopwatch();
            try
            {
                sw.Start();
                do
                {
                    if ((errcode = Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref TagHMStatus)) != 0
                    || (TagHMStatus & ST25Def.Flags_MB_EN) == 0)
                    {
                        break;
                    }
                    if ((TagHMStatus & ST25Def.Flags_MB_EN) != 0)
                    {
                        Thread.Sleep(5);
                        // The result of this second read is not checked, so the flag test may use
                        // the value from the read above.
                        Transmode.ReadDynamicConfig(false, ST25Def.MB_Ctrl_Dyn, ref TagHMStatus);
                        if ((TagHMStatus & ST25Def.Flags_HOST_Put_MSG) != 0)
                        {
                            if (ReadMsg(ref recvmsg))
                            {
                                return true;
                            }
                        }
                    }
                } while (sw.ElapsedMilliseconds < timeout.TotalMilliseconds);
                sw.Stop();
                sw.Reset();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            if (sw.IsRunning) { sw.Stop(); }
            return false;
        }

    }
}
