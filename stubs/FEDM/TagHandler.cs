// Stand-in for FEIG's reader SDK (FEDM.Core.TagHandler): the handler of an ST25DV tag.
using System;
using System.Collections.Generic;
using System.Linq;
using FEDM.Core.Utility;

namespace FEDM.Core.TagHandler
{
    public class TH_Base
    {
        protected readonly ReaderModule module;

        internal TH_Base(ReaderModule module, string uid)
        {
            this.module = module;
            UID = uid;
        }

        public string UID { get; }
    }

    public class TH_ISO15693_STM_ST25DVxxK : TH_Base
    {
        private const int IsoError = 0x95;

        internal TH_ISO15693_STM_ST25DVxxK(ReaderModule module, string uid) : base(module, uid)
        {
        }

        /// <summary>
        /// Returns 0 with the blocks' bytes, else non-zero with no blocks and an empty array.
        /// </summary>
        public int ReadMultipleBlocks(uint firstBlock, uint count, out uint blocksRead, out byte[] data)
        {
            List<byte> request = new List<byte> { 0x22, 0x23 };
            request.AddRange(HexConvert.HexStringToByteArray(UID).Reverse());
            request.Add((byte)firstBlock);
            request.Add((byte)(count - 1));
            byte[] answer = module.Transceive(request.ToArray());

            blocksRead = 0;
            data = new byte[0];
            if (answer == null)
            {
                return ReaderModule.NoTransponder;
            }
            if ((answer[0] & 0x01) != 0)
            {
                return IsoError;
            }
            blocksRead = count;
            data = answer.Skip(1).Take((int)count * 4).ToArray();
            return 0;
        }
    }
}
