using System;
using System.Collections.Generic;
using System.Linq;
using Sensus;

namespace OBLAREN
{
    /// <summary>
    /// Represents a ProductDetails record with its associated object model
    /// </summary>
    public class ProductDetailsRecord
    {
        #region Offsets

        /// <summary>
        /// Byte offsets. Each field starts where the previous one ends, e.g. ID1 at 23 plus 30
        /// bytes puts ID2 at 53. The whole record spans 159 bytes.
        /// </summary>
        private const int ProductDetailsIdentifierOffset = 0;
        private const int ProductTypeOffset = 6;
        private const int ProductTypeVersionOffset = 12;
        private const int ID1Offset = 23;
        private const int ID2Offset = 53;
        private const int ID3Offset = 83;
        private const int ID4Offset = 113;
        private const int BoardIDOffset = 143;
        private const int VariantIDOffset = 151;

        #endregion

        #region Sizes

        private const int ProductDetailsIdentifierSize = 6;
        private const int ProductTypeSize = 6;
        private const int ProductTypeVersionSize = 11;
        private const int ID1Size = 30;
        private const int ID2Size = 30;
        private const int ID3Size = 30;
        private const int ID4Size = 30;
        private const int BoardIDSize = 8;
        private const int VariantIDSize = 8;

        #endregion

        /// <summary>
        /// Initialize a ProductDetailsRecord from an array of raw bytes
        /// </summary>
        /// <param name="rawBytes"></param>
        public ProductDetailsRecord(byte[] rawBytes)
        {
            RawData = rawBytes;
        }

        /// <summary>
        /// Raw bytes of the ProductDetails record
        /// </summary>
        public byte[] RawData
        {
            get;
            private set;
        }

        #region Properties

        /// <summary>
        /// First 6 bytes of ProductDetails record. Should contain NA2W1 in ASCII, or other identifier in ASCII.
        /// </summary>
        public IEnumerable<byte> ProductDetailsIdentifier
        {
            // The getters pass offset*8 as a bit position and 8 bits per element, with Size
            // elements.
            get { return RawData.ReadMany<byte>(ProductDetailsIdentifierOffset * 8, sizeof(byte) * 8, ProductDetailsIdentifierSize); }
        }

        /// <summary>
        /// 6 bytes contain NA2W1 HW in upper case ASCII, 00-bytes fill remaining bytes
        /// </summary>
        public IEnumerable<byte> ProductType
        {
            get { return RawData.ReadMany<byte>(ProductTypeOffset * 8, sizeof(byte) * 8, ProductTypeSize); }
        }

        /// <summary>
        /// 11 bytes contain NA2W1 HW version
        /// </summary>
        public IEnumerable<byte> ProductTypeVersion
        {
            get { return RawData.ReadMany<byte>(ProductTypeVersionOffset * 8, sizeof(byte) * 8, ProductTypeVersionSize); }
        }

        /// <summary>
        /// ID1 fields are 30 bytes each and containing strings followed by 00-byte string terminators. They can hold most any multiple of 30 characters and 00-byte string terminators, carry 8 bit version numbers for each payload, or 1-byte encoded sequence counters, or GUIDs or UUIDs, for subsequent ID4 fields.
        /// </summary>
        public IEnumerable<byte> ID1
        {
            get { return RawData.ReadMany<byte>(ID1Offset * 8, sizeof(byte) * 8, ID1Size); }
        }

        /// <summary>
        /// ID2 fields are 30 bytes each and containing strings followed by 00-byte string terminators. They can hold most any multiple of 30 characters and 00-byte string terminators, carry 8 bit version numbers for each payload, or 1-byte encoded sequence counters, or GUIDs or UUIDs, for subsequent ID4 fields.
        /// </summary>
        public IEnumerable<byte> ID2
        {
            get { return RawData.ReadMany<byte>(ID2Offset * 8, sizeof(byte) * 8, ID2Size); }
        }

        /// <summary>
        /// ID3 fields are 30 bytes each and containing strings followed by 00-byte string terminators. They can hold most any multiple of 30 characters and 00-byte string terminators, carry 8 bit version numbers for each payload, or 1-byte encoded sequence counters, or GUIDs or UUIDs, for subsequent ID4 fields.
        /// </summary>
        public IEnumerable<byte> ID3
        {
            get { return RawData.ReadMany<byte>(ID3Offset * 8, sizeof(byte) * 8, ID3Size); }
        }

        /// <summary>
        /// ID4 fields are 30 bytes each and containing strings followed by 00-byte string terminators. They can hold most any multiple of 30 characters and 00-byte string terminators, carry 8 bit version numbers for each payload, or 1-byte encoded sequence counters, or GUIDs or UUIDs, for subsequent ID4 fields.
        /// </summary>
        public IEnumerable<byte> ID4
        {
            get { return RawData.ReadMany<byte>(ID4Offset * 8, sizeof(byte) * 8, ID4Size); }
        }

        /// <summary>
        /// Pcb board ID fields are 8 bytes
        /// </summary>
        public IEnumerable<byte> BoardID
        {
            get { return RawData.ReadMany<byte>(BoardIDOffset * 8, sizeof(byte) * 8, BoardIDSize); }
        }

        /// <summary>
        /// Board/module variant ID fields are 8 bytes
        /// </summary>
        public IEnumerable<byte> VariantID
        {
            get { return RawData.ReadMany<byte>(VariantIDOffset * 8, sizeof(byte) * 8, VariantIDSize); }
        }

        #endregion
    }
}
