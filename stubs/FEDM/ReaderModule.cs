// Stand-in for FEIG's reader SDK (FEDM.Core): a USB reader module whose RF field reaches the tag
// model of stubs/st25dv.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FEDM.Core.TagHandler;
using FEDM.Core.Utility;

namespace FEDM.Core
{
    public class ReaderModule
    {
        /// <summary>
        /// The reader's status when no tag answers.
        /// </summary>
        internal const int NoTransponder = 0x01;

        public ReaderModule()
        {
            IPort = new ReaderPort();
            ITag = new ReaderTags(this);
            ICmd = new ReaderCommands(this);
            IHmTable = new HostModeTable();
        }

        public ReaderPort IPort { get; }
        public ReaderTags ITag { get; }
        public ReaderCommands ICmd { get; }
        public HostModeTable IHmTable { get; }

        [DllImport("st25dv")]
        private static extern int st25dv_transceive(byte[] request, int length, byte[] answer, int size);

        /// <summary>
        /// Sends an ISO 15693 request to the tag in the field; null when no tag answers.
        /// </summary>
        internal byte[] Transceive(byte[] request)
        {
            if (!IPort.IsConnected())
            {
                throw new FeException(ErrorCode.NotConnected);
            }
            byte[] answer = new byte[1024];
            int length = st25dv_transceive(request, request.Length, answer, answer.Length);
            return length < 0 ? null : answer.Take(length).ToArray();
        }
    }

    public class ReaderPort
    {
        private bool connected;

        public void ConnectUSB(uint deviceID)
        {
            if (!UsbManager.AttachedDeviceIDs().Contains(deviceID))
            {
                throw new FeException(ErrorCode.NoSuchDevice);
            }
            connected = true;
        }

        public bool IsConnected()
        {
            return connected;
        }

        public void DisConnect()
        {
            connected = false;
        }
    }

    public class ReaderTags
    {
        private readonly ReaderModule module;
        private Dictionary<string, TH_Base> tags = new Dictionary<string, TH_Base>();

        internal ReaderTags(ReaderModule module)
        {
            this.module = module;
        }

        /// <summary>
        /// Inventories the field; the keys are the UIDs in hex, most significant byte first.
        /// </summary>
        public Dictionary<string, TH_Base> Inventory(bool all, byte mode, byte antennas)
        {
            tags = new Dictionary<string, TH_Base>();
            byte[] answer = module.Transceive(new byte[] { 0x26, 0x01, 0x00 });
            if (answer != null)
            {
                string uid = HexConvert.ByteArrayToHexString(answer.Skip(2).Take(8).Reverse().ToArray());
                tags.Add(uid, new TH_ISO15693_STM_ST25DVxxK(module, uid));
            }
            return new Dictionary<string, TH_Base>(tags);
        }

        public TH_Base GetTagHandler(string uid)
        {
            if (!tags.TryGetValue(uid, out TH_Base handler))
            {
                throw new FeException(ErrorCode.UnknownTag);
            }
            return handler;
        }
    }

    public class ReaderCommands
    {
        private readonly ReaderModule module;

        internal ReaderCommands(ReaderModule module)
        {
            this.module = module;
        }

        /// <summary>
        /// Transparent command: the request is MODE, RSP-LENGTH in bits (most significant byte
        /// first), two reserved bytes and the ISO 15693 request. The response is the tag's answer:
        /// 4 bytes when it carries the error flag, otherwise its first RSP-LENGTH bits.
        /// </summary>
        public int SendProtocol(byte command, string request, out string response)
        {
            byte[] frame = HexConvert.HexStringToByteArray(request);
            int responseBits = (frame[1] << 8) | frame[2];
            byte[] answer = module.Transceive(frame.Skip(5).ToArray());
            if (answer == null)
            {
                response = "";
                return ReaderModule.NoTransponder;
            }
            int length = (answer[0] & 0x01) != 0 ? 4 : responseBits / 8;
            response = HexConvert.ByteArrayToHexString(answer.Take(length).ToArray());
            return 0;
        }
    }

    /// <summary>
    /// The table's size only bounds how many tags an inventory can report; one tag lies here.
    /// </summary>
    public class HostModeTable
    {
        public void SetSize(uint size)
        {
        }
    }
}
