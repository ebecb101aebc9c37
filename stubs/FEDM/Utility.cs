// Stand-in for FEIG's reader SDK: HexConvert (FEDM.Core.Utility), FeException and ErrorCode (FEDM.Core).
using System;

namespace FEDM.Core.Utility
{
    /// <summary>
    /// Hex strings in upper case, without separators.
    /// </summary>
    public static class HexConvert
    {
        public static byte[] HexStringToByteArray(string hex)
        {
            return Convert.FromHexString(hex);
        }

        public static string ByteArrayToHexString(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        public static string IntegerToHexString(int value)
        {
            return value.ToString("X8");
        }
    }
}

namespace FEDM.Core
{
    public static class ErrorCode
    {
        public const int NoSuchDevice = -1;
        public const int NotConnected = -2;
        public const int UnknownTag = -3;

        public static string GetErrorText(int errorCode)
        {
            switch (errorCode)
            {
                case NoSuchDevice:
                    return "No USB reader with this device ID is attached";
                case NotConnected:
                    return "The reader is not connected";
                case UnknownTag:
                    return "No tag with this UID was found by the last inventory";
                default:
                    return "Unknown error";
            }
        }
    }

    public class FeException : Exception
    {
        public FeException(int errorCode) : base(FEDM.Core.ErrorCode.GetErrorText(errorCode))
        {
            ErrorCode = errorCode;
            StatusText = "";
        }

        public int ErrorCode { get; }
        public int StatusCode { get; }
        public string StatusText { get; }
    }
}
