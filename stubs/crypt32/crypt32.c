/*
 * Stand-in for the four functions of Windows' crypt32.dll that
 * src/WinUtils/AuthenticodeSignatureEx.cs calls, so that it runs under Mono on Linux.
 * Built with gcc as libcrypt32.so, which Mono loads for DllImport("crypt32.dll").
 * It reads the PKCS#7 signed data of the first WIN_CERTIFICATE in a PE file's certificate
 * table; it does not check the signature, which is SignedCms's work.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CERT_QUERY_OBJECT_FILE 1
#define CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED 0x400
#define CERT_QUERY_CONTENT_PKCS7_SIGNED_EMBED 10
#define CERT_QUERY_FORMAT_BINARY 1
#define X509_AND_PKCS_7_ASN_ENCODING 0x10001
#define CMSG_ENCODED_MESSAGE 29
#define WIN_CERT_TYPE_PKCS_SIGNED_DATA 2

typedef struct
{
    uint32_t size;
    unsigned char data[];
} message;

typedef struct
{
    int unused;
} store;

static uint32_t read_u32(const unsigned char *p)
{
    return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24);
}

static uint16_t read_u16(const unsigned char *p)
{
    return (uint16_t)(p[0] | (p[1] << 8));
}

/* UTF-16 path, as LPWStr hands it, to UTF-8 for fopen. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            *o++ = (char)c;
        else if (c < 0x800)
        {
            *o++ = (char)(0xC0 | (c >> 6));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *o++ = (char)(0xE0 | (c >> 12));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *o++ = (char)(0xF0 | (c >> 18));
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

/* Length of the DER value at p, header included, so that the table's padding is left out. */
static uint32_t der_length(const unsigned char *p, uint32_t avail)
{
    if (avail < 2 || p[0] != 0x30)
        return 0;
    uint32_t len = p[1], header = 2;
    if (len & 0x80)
    {
        uint32_t count = len & 0x7F;
        if (count == 0 || count > 4 || avail < 2 + count)
            return 0;
        len = 0;
        for (uint32_t i = 0; i < count; i++)
            len = (len << 8) | p[2 + i];
        header += count;
    }
    return header + len <= avail ? header + len : 0;
}

/* Returns the first WIN_CERTIFICATE's signed data of the PE at path, or NULL. */
static message *read_signature(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    message *msg = NULL;
    unsigned char head[0x400];
    size_t got = fread(head, 1, sizeof head, f);
    if (got < 0x40 || head[0] != 'M' || head[1] != 'Z')
        goto done;
    uint32_t pe = read_u32(head + 0x3C);
    if (pe + 24 + 2 > got || memcmp(head + pe, "PE\0\0", 4) != 0)
        goto done;
    const unsigned char *opt = head + pe + 24;
    uint16_t magic = read_u16(opt);
    uint32_t dirs = magic == 0x20B ? 112 : magic == 0x10B ? 96 : 0;
    if (!dirs || pe + 24 + dirs + 5 * 8 > got || read_u32(opt + dirs - 4) < 5)
        goto done;
    /* Data directory 4 holds a file offset, not an RVA. */
    uint32_t offset = read_u32(opt + dirs + 4 * 8), size = read_u32(opt + dirs + 4 * 8 + 4);
    if (offset == 0 || size < 8)
        goto done;
    unsigned char *table = malloc(size);
    if (!table)
        goto done;
    if (fseek(f, offset, SEEK_SET) == 0 && fread(table, 1, size, f) == size)
    {
        uint32_t length = read_u32(table);
        if (length > 8 && length <= size && read_u16(table + 6) == WIN_CERT_TYPE_PKCS_SIGNED_DATA)
        {
            uint32_t der = der_length(table + 8, length - 8);
            if (der && (msg = malloc(sizeof(message) + der)) != NULL)
            {
                msg->size = der;
                memcpy(msg->data, table + 8, der);
            }
        }
    }
    free(table);
done:
    fclose(f);
    return msg;
}

int CryptQueryObject(uint32_t dwObjectType, const void *pvObject, uint32_t dwExpectedContentTypeFlags,
                     uint32_t dwExpectedFormatTypeFlags, uint32_t dwFlags, uint32_t *pdwMsgAndCertEncodingType,
                     uint32_t *pdwContentType, uint32_t *pdwFormatType, void **phCertStore, void **phMsg,
                     const void **ppvContext)
{
    (void)dwExpectedFormatTypeFlags;
    (void)dwFlags;
    if (dwObjectType != CERT_QUERY_OBJECT_FILE || !(dwExpectedContentTypeFlags & CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED) || !pvObject)
        return 0;
    char *path = utf16_to_utf8(pvObject);
    if (!path)
        return 0;
    message *msg = read_signature(path);
    free(path);
    if (!msg)
        return 0;

    if (pdwMsgAndCertEncodingType)
        *pdwMsgAndCertEncodingType = X509_AND_PKCS_7_ASN_ENCODING;
    if (pdwContentType)
        *pdwContentType = CERT_QUERY_CONTENT_PKCS7_SIGNED_EMBED;
    if (pdwFormatType)
        *pdwFormatType = CERT_QUERY_FORMAT_BINARY;
    if (phCertStore)
        *phCertStore = calloc(1, sizeof(store));
    if (phMsg)
        *phMsg = msg;
    else
        free(msg);
    if (ppvContext)
        *ppvContext = NULL;
    return 1;
}

int CryptMsgGetParam(void *hCryptMsg, uint32_t dwParamType, uint32_t dwIndex, void *pvData, uint32_t *pcbData)
{
    (void)dwIndex;
    message *msg = hCryptMsg;
    if (!msg || !pcbData || dwParamType != CMSG_ENCODED_MESSAGE)
        return 0;
    if (pvData)
    {
        if (*pcbData < msg->size)
        {
            *pcbData = msg->size;
            return 0;
        }
        memcpy(pvData, msg->data, msg->size);
    }
    *pcbData = msg->size;
    return 1;
}

int CryptMsgClose(void *hCryptMsg)
{
    free(hCryptMsg);
    return 1;
}

int CertCloseStore(void *hCertStore, uint32_t dwFlags)
{
    (void)dwFlags;
    free(hCertStore);
    return 1;
}
