/*
 * Stand-in for the PC/SC service (winscard.dll) with HID OMNIKEY readers in transparent mode, in
 * front of the tag model of stubs/st25dv. Built as a shared library named winscard.dll, with the
 * ABI that OBLAREN's NativeMethods declares: 32-bit handles and lengths.
 *
 * The readers attached are the names in PCSC_READERS, separated by ';'.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((int32_t)0x80100003)
#define SCARD_E_NO_MEMORY ((int32_t)0x80100006)
#define SCARD_E_INSUFFICIENT_BUFFER ((int32_t)0x80100008)
#define SCARD_E_UNKNOWN_READER ((int32_t)0x80100009)
#define SCARD_E_NO_READERS_AVAILABLE ((int32_t)0x8010002E)
#define SCARD_W_REMOVED_CARD ((int32_t)0x80100069)

#define SCARD_SHARE_DIRECT 3
#define SCARD_PROTOCOL_T1 2

#define MAX_HANDLES 4096

typedef struct
{
    int32_t dwProtocol;
    int32_t cbPciLength;
} SCARD_IO_REQUEST;

int st25dv_transceive(const unsigned char *request, int length, unsigned char *answer, int size);

static int context_valid[MAX_HANDLES + 1];
static int32_t next_context = 1;
static int32_t card_context[MAX_HANDLES + 1]; /* 0: no such card handle */
static int32_t next_card = 1;

static int valid_context(int32_t hContext)
{
    return hContext > 0 && hContext < next_context && context_valid[hContext];
}

static int valid_card(int32_t hCard)
{
    return hCard > 0 && hCard < next_card && card_context[hCard] != 0;
}

/* The reader names as a multi-string: each name ends in a zero byte, and a second zero ends the list. */
static int reader_list(char *list, int size)
{
    const char *readers = getenv("PCSC_READERS");
    int length = 0;

    for (; readers != NULL && *readers != '\0' && length < size - 2; readers++)
    {
        if (*readers != ';')
            list[length++] = *readers;
        else if (length > 0 && list[length - 1] != '\0')
            list[length++] = '\0';
    }
    if (length > 0 && list[length - 1] != '\0')
        list[length++] = '\0';
    if (length == 0)
        return 0;
    list[length++] = '\0';
    return length;
}

int32_t SCardEstablishContext(int32_t dwScope, int32_t pvReserved1, int32_t pvReserved2, int32_t *phContext)
{
    (void)dwScope;
    (void)pvReserved1;
    (void)pvReserved2;
    if (next_context > MAX_HANDLES)
        return SCARD_E_NO_MEMORY;
    context_valid[next_context] = 1;
    *phContext = next_context++;
    return SCARD_S_SUCCESS;
}

/* Releasing a context also closes the card handles connected through it. */
int32_t SCardReleaseContext(int32_t hContext)
{
    int32_t card;

    if (!valid_context(hContext))
        return SCARD_E_INVALID_HANDLE;
    context_valid[hContext] = 0;
    for (card = 1; card < next_card; card++)
        if (card_context[card] == hContext)
            card_context[card] = 0;
    return SCARD_S_SUCCESS;
}

int32_t SCardListReadersA(int32_t hContext, const char *mszGroups, char *mszReaders, int32_t *pcchReaders)
{
    char list[4096];
    int length;

    (void)mszGroups;
    if (!valid_context(hContext))
        return SCARD_E_INVALID_HANDLE;
    length = reader_list(list, sizeof list);
    if (length == 0)
        return SCARD_E_NO_READERS_AVAILABLE;
    if (mszReaders != NULL)
    {
        if (*pcchReaders < length)
            return SCARD_E_INSUFFICIENT_BUFFER;
        memcpy(mszReaders, list, length);
    }
    *pcchReaders = length;
    return SCARD_S_SUCCESS;
}

/* Direct opens the reader itself; any other share mode needs a tag that answers an Inventory. */
int32_t SCardConnectA(int32_t hContext, const char *szReader, int32_t dwShareMode, int32_t dwPreferredProtocols,
                      int32_t *phCard, int32_t *pdwActiveProtocol)
{
    static const unsigned char inventory[] = { 0x26, 0x01, 0x00 };
    unsigned char answer[1024];
    char list[4096];
    const char *name;
    int length, listed = 0;

    (void)dwPreferredProtocols;
    *phCard = 0;
    if (!valid_context(hContext))
        return SCARD_E_INVALID_HANDLE;
    length = reader_list(list, sizeof list);
    for (name = list; name < list + length && *name != '\0'; name += strlen(name) + 1)
        if (szReader != NULL && strcmp(name, szReader) == 0)
            listed = 1;
    if (!listed)
        return SCARD_E_UNKNOWN_READER;
    if (dwShareMode != SCARD_SHARE_DIRECT && st25dv_transceive(inventory, sizeof inventory, answer, sizeof answer) < 0)
        return SCARD_W_REMOVED_CARD;
    if (next_card > MAX_HANDLES)
        return SCARD_E_NO_MEMORY;
    card_context[next_card] = hContext;
    *phCard = next_card++;
    *pdwActiveProtocol = dwShareMode == SCARD_SHARE_DIRECT ? 0 : SCARD_PROTOCOL_T1;
    return SCARD_S_SUCCESS;
}

int32_t SCardDisconnect(int32_t hCard, int32_t dwDisposition)
{
    (void)dwDisposition;
    if (!valid_card(hCard))
        return SCARD_E_INVALID_HANDLE;
    card_context[hCard] = 0;
    return SCARD_S_SUCCESS;
}

/*
 * Transparent-mode APDUs: FF 68 0E P2 Lc data Le. Reader settings (P2 other than 03) answer 90 00.
 * Transceive (P2 03): the data is 10 bytes of transceive options, then the ISO 15693 request;
 * the answer is a status byte (00 when the tag answered, 01 when it did not), the length of the
 * tag's answer, the tag's answer, then 90 00.
 */
int32_t SCardTransmit(int32_t hCard, SCARD_IO_REQUEST *pioSendPci, const unsigned char *pbSendBuffer, int32_t cbSendLength,
                      SCARD_IO_REQUEST *pioRecvPci, unsigned char *pbRecvBuffer, int32_t *pcbRecvLength)
{
    unsigned char answer[1024];
    int length = 0, tag_length, lc;

    (void)pioSendPci;
    (void)pioRecvPci;
    if (!valid_card(hCard))
        return SCARD_E_INVALID_HANDLE;
    if (cbSendLength < 5 || pbSendBuffer[0] != 0xFF || pbSendBuffer[1] != 0x68 || pbSendBuffer[2] != 0x0E)
    {
        answer[length++] = 0x6D; /* instruction not supported */
        answer[length++] = 0x00;
    }
    else if (pbSendBuffer[3] != 0x03)
    {
        answer[length++] = 0x90;
        answer[length++] = 0x00;
    }
    else
    {
        lc = pbSendBuffer[4];
        if (lc > cbSendLength - 5)
            lc = cbSendLength - 5;
        tag_length = lc > 10 ? st25dv_transceive(pbSendBuffer + 15, lc - 10, answer + 2, sizeof answer - 4) : -1;
        answer[0] = tag_length < 0 ? 0x01 : 0x00;
        answer[1] = tag_length < 0 ? 0x00 : (unsigned char)tag_length;
        length = 2 + (tag_length < 0 ? 0 : tag_length);
        answer[length++] = 0x90;
        answer[length++] = 0x00;
    }
    if (length > *pcbRecvLength)
    {
        *pcbRecvLength = 0;
        return SCARD_E_INSUFFICIENT_BUFFER;
    }
    memcpy(pbRecvBuffer, answer, length);
    *pcbRecvLength = length;
    return SCARD_S_SUCCESS;
}
