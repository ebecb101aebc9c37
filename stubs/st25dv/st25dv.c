/*
 * Stand-in for the device: one ST25DV04K tag (ISO 15693) and the water meter's microcontroller
 * behind its mailbox. Both reader stand-ins (stubs/FEDM and stubs/winscard) talk to this model.
 *
 * The tag lies on every reader while the file named by ST25DV_TAG exists. The file holds the
 * UID (16 hex digits, most significant byte first), RF password 1 (16 hex digits), then the
 * memory from block 0 on as hex bytes; white space is ignored and bytes not given read as 00.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define BLOCKS 128
#define MAILBOX_SIZE 256

#define FLAG_ADDRESS 0x20
#define FLAG_INVENTORY 0x04

#define MB_EN 0x01
#define HOST_PUT_MSG 0x02
#define RF_PUT_MSG 0x04

#define FIELD_ON 0x04

#define ERROR_NOT_SUPPORTED 0x01
#define ERROR_FORMAT 0x02
#define ERROR_UNKNOWN 0x0F
#define ERROR_BLOCK 0x10

static unsigned char uid[8];            /* least significant byte first, as sent */
static unsigned char password1[8];      /* least significant byte first, as sent */
static unsigned char memory[BLOCKS * 4];
static unsigned char mailbox[MAILBOX_SIZE];
static int message_length;
static unsigned char mb_ctrl;
static struct timespec message_written;

static const char *tag_path(void)
{
    const char *path = getenv("ST25DV_TAG");
    if (path == NULL || access(path, R_OK) != 0)
        return NULL;
    return path;
}

static int next_hex_byte(FILE *file, int *byte)
{
    int digits = 0, c;
    *byte = 0;
    while (digits < 2 && (c = fgetc(file)) != EOF)
    {
        if (isspace(c))
            continue;
        if (!isxdigit(c))
            return 0;
        *byte = (*byte << 4) | (isdigit(c) ? c - '0' : (tolower(c) - 'a' + 10));
        digits++;
    }
    return digits == 2;
}

/* Reads the tag file again and resets the mailbox; 0 when there is no tag. */
static int load_tag(void)
{
    const char *path = tag_path();
    FILE *file;
    int i, byte;

    if (path == NULL || (file = fopen(path, "r")) == NULL)
        return 0;
    memset(uid, 0, sizeof uid);
    memset(password1, 0, sizeof password1);
    memset(memory, 0, sizeof memory);
    for (i = 7; i >= 0 && next_hex_byte(file, &byte); i--)
        uid[i] = (unsigned char)byte;
    for (i = 7; i >= 0 && next_hex_byte(file, &byte); i--)
        password1[i] = (unsigned char)byte;
    for (i = 0; i < (int)sizeof memory && next_hex_byte(file, &byte); i++)
        memory[i] = (unsigned char)byte;
    fclose(file);

    message_length = 0;
    mb_ctrl = 0;
    return 1;
}

/* The microcontroller takes a message about 100 ms after it was written and answers it with the same bytes. */
static void run_microcontroller(void)
{
    struct timespec now;
    long elapsed_ms;

    if (!(mb_ctrl & RF_PUT_MSG))
        return;
    clock_gettime(CLOCK_MONOTONIC, &now);
    elapsed_ms = (now.tv_sec - message_written.tv_sec) * 1000 + (now.tv_nsec - message_written.tv_nsec) / 1000000;
    if (elapsed_ms >= 100)
        mb_ctrl = (unsigned char)((mb_ctrl & ~RF_PUT_MSG) | HOST_PUT_MSG);
}

/* ISO/IEC 13239 CRC16 as the tag sends it, least significant byte first. */
static int finish(unsigned char *answer, int length)
{
    unsigned int crc = 0xFFFF;
    int i, bit;

    for (i = 0; i < length; i++)
    {
        crc ^= answer[i];
        for (bit = 0; bit < 8; bit++)
            crc = (crc & 1) ? (crc >> 1) ^ 0x8408 : crc >> 1;
    }
    crc = ~crc & 0xFFFF;
    answer[length] = (unsigned char)(crc & 0xFF);
    answer[length + 1] = (unsigned char)(crc >> 8);
    return length + 2;
}

static int error(unsigned char *answer, unsigned char code)
{
    answer[0] = 0x01;
    answer[1] = code;
    return finish(answer, 2);
}

int st25dv_transceive(const unsigned char *request, int length, unsigned char *answer, int size)
{
    const unsigned char *p;
    unsigned char flags, command;
    int params, i, first, count;

    /* answer must hold the longest answer: all blocks, with flags and CRC */
    if (length < 2 || size < 1 + BLOCKS * 4 + 2)
        return -1;
    flags = request[0];
    command = request[1];
    p = request + 2;
    params = length - 2;

    if (command == 0x01 && (flags & FLAG_INVENTORY))
    {
        if (!load_tag())
            return -1;
        answer[0] = 0x00;
        answer[1] = 0x00; /* DSFID */
        memcpy(answer + 2, uid, 8);
        return finish(answer, 10);
    }
    if (tag_path() == NULL)
        return -1;
    if (command >= 0xA0)
    {
        if (params < 1 || p[0] != 0x02)
            return -1;
        p++;
        params--;
    }
    if (flags & FLAG_ADDRESS)
    {
        if (params < 8 || memcmp(p, uid, 8) != 0)
            return -1;
        p += 8;
        params -= 8;
    }
    run_microcontroller();

    switch (command)
    {
    case 0x23: /* Read Multiple Blocks */
        if (params < 2)
            return error(answer, ERROR_FORMAT);
        first = p[0];
        count = p[1] + 1;
        if (first + count > BLOCKS)
            return error(answer, ERROR_BLOCK);
        answer[0] = 0x00;
        memcpy(answer + 1, memory + first * 4, count * 4);
        return finish(answer, 1 + count * 4);

    case 0xB3: /* Present Password */
        if (params < 9)
            return error(answer, ERROR_FORMAT);
        if (p[0] != 1 || memcmp(p + 1, password1, 8) != 0)
            return error(answer, ERROR_UNKNOWN);
        answer[0] = 0x00;
        return finish(answer, 1);

    case 0xAD: /* Read Dynamic Configuration */
        if (params < 1)
            return error(answer, ERROR_FORMAT);
        answer[0] = 0x00;
        if (p[0] == 0x02)
            answer[1] = FIELD_ON;
        else if (p[0] == 0x0D)
            answer[1] = mb_ctrl;
        else
            return error(answer, ERROR_NOT_SUPPORTED);
        return finish(answer, 2);

    case 0xA9: /* Manage GPO: 0x80 interrupts the microcontroller, which enables the mailbox */
        if (params < 1)
            return error(answer, ERROR_FORMAT);
        if (p[0] == 0x80)
            mb_ctrl |= MB_EN;
        answer[0] = 0x00;
        return finish(answer, 1);

    case 0xAA: /* Write Message */
        if (params < 1 || params != p[0] + 2)
            return error(answer, ERROR_FORMAT);
        if (!(mb_ctrl & MB_EN) || (mb_ctrl & (RF_PUT_MSG | HOST_PUT_MSG)))
            return error(answer, ERROR_UNKNOWN);
        message_length = p[0] + 1;
        memcpy(mailbox, p + 1, message_length);
        mb_ctrl |= RF_PUT_MSG;
        clock_gettime(CLOCK_MONOTONIC, &message_written);
        answer[0] = 0x00;
        return finish(answer, 1);

    case 0xAB: /* Read Message Length */
        if (!(mb_ctrl & HOST_PUT_MSG))
            return error(answer, ERROR_UNKNOWN);
        answer[0] = 0x00;
        answer[1] = (unsigned char)(message_length - 1);
        return finish(answer, 2);

    case 0xAC: /* Read Message: reading the last byte clears HOST_PUT_MSG */
        if (params < 2)
            return error(answer, ERROR_FORMAT);
        first = p[0];
        count = p[1] + 1;
        if (!(mb_ctrl & HOST_PUT_MSG) || first + count > message_length)
            return error(answer, ERROR_UNKNOWN);
        answer[0] = 0x00;
        for (i = 0; i < count; i++)
            answer[1 + i] = mailbox[first + i];
        if (first + count == message_length)
            mb_ctrl &= (unsigned char)~HOST_PUT_MSG;
        return finish(answer, 1 + count);

    default:
        return -1;
    }
}
