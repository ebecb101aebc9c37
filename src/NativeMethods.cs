/*
 * Declares the PC/SC calls and the constant values they take. In the usual PC/SC order, a context
 * from SCardEstablishContext serves SCardListReaders and SCardConnect. The card handle from
 * SCardConnect then serves SCardTransmit and SCardDisconnect, and SCardReleaseContext ends the
 * context. Every function returns a PC/SC status, 0 on success, and passes its results back
 * through ref and out arguments.
 */
using System.Runtime.InteropServices;

namespace OBLAREN
{
    enum SCardScope
    {
        System = 2
    }

    enum SCardShareMode
    {
        Shared = 2,
        Direct = 3
    }

    enum SCardProtocol
    {
        T0 = 1,
        T1 = 2
    }

    enum SCardDisposition
    {
        Leave = 0
    }

    /// <summary>
    /// P/Invoke declarations of the PC/SC service, winscard.dll, with 32-bit handles and lengths.
    /// </summary>
    static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_IO_REQUEST
        {
            public int dwProtocol;
            public int cbPciLength;
        }

        [DllImport("winscard.dll")]
        public static extern int SCardEstablishContext(SCardScope dwScope, int pvReserved1, int pvReserved2, ref int phContext);

        [DllImport("winscard.dll")]
        public static extern int SCardReleaseContext(int hContext);

        /// <summary>
        /// Called with a null buffer, it reports the needed length in pcchReaders; the filled
        /// buffer holds the reader names separated by NUL characters and ends with a second NUL.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        public static extern int SCardListReaders(int hContext, string mszGroups, byte[] mszReaders, ref int pcchReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi)]
        public static extern int SCardConnect(int hContext, string szReader, SCardShareMode dwShareMode, SCardProtocol dwPreferredProtocols, out int phCard, out int pdwActiveProtocol);

        [DllImport("winscard.dll")]
        public static extern int SCardDisconnect(int hCard, SCardDisposition dwDisposition);

        [DllImport("winscard.dll")]
        public static extern int SCardTransmit(int hCard, ref SCARD_IO_REQUEST pioSendPci, ref byte pbSendBuffer, int cbSendLength, ref SCARD_IO_REQUEST pioRecvPci, ref byte pbRecvBuffer, ref int pcbRecvLength);
    }
}
