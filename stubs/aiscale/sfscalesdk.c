/*
 * Stand-in for SFScaleSDK.dll, the AI scale maker's recognition SDK (camera + product recognition + activation
 * licence), as TalraNix.AiScale.Host calls it: init, isActived, activate, getOnePic, recognize_file, release.
 * Built as an ELF shared object named SFScaleSDK.dll.
 * - isActived/activate stand for the maker's activation licence: they always refuse (message in GBK).
 * - getOnePic stands for the camera: it writes a small valid JPEG (an 8x8 grey frame numbered in a comment).
 * - recognize_file reads the picture and computes its result from it: the product code is the picture's file
 *   name without extension, price and confidence come from the bytes of the picture. Output is UTF-8 JSON
 *   {"requestId":…,"items":[{"code":…,"name":…,"price":…,"confidence":…}]} plus the device name.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define OUT_SIZE 65536
#define MSG_SIZE 8192
static const char DEVICE[] = "SF-STANDIN-0001";

static int g_inited;
static unsigned g_frame;
static unsigned g_request;

int init(const char *appAuth, uint8_t flag)
{
    (void)appAuth; (void)flag;
    g_inited = 1;
    return 1;
}

uint8_t isActived(void)
{
    return 0;
}

/* Always refuses: "激活失败：激活码无效，设备未激活" in GBK. */
int activate(const char *code, char *outMsg)
{
    static const unsigned char refused[] = {
        0xbc, 0xa4, 0xbb, 0xee, 0xca, 0xa7, 0xb0, 0xdc, 0xa3, 0xba, 0xbc, 0xa4, 0xbb, 0xee, 0xc2, 0xeb,
        0xce, 0xde, 0xd0, 0xa7, 0xa3, 0xac, 0xc9, 0xe8, 0xb1, 0xb8, 0xce, 0xb4, 0xbc, 0xa4, 0xbb, 0xee, 0 };
    (void)code;
    if (outMsg != NULL) memcpy(outMsg, refused, sizeof refused);
    return 0;
}

/* Writes an 8x8 greyscale baseline JPEG (one flat block) with a numbered comment. */
int getOnePic(const char *path)
{
    static const unsigned char head[] = {
        0xFF, 0xD8,                                                     /* SOI */
        0xFF, 0xE0, 0x00, 0x10, 'J', 'F', 'I', 'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 /* APP0 JFIF */ };
    static const unsigned char tail[] = {
        /* DQT: table 0, all ones */
        0xFF, 0xDB, 0x00, 0x43, 0x00,
        1,1,1,1,1,1,1,1, 1,1,1,1,1,1,1,1, 1,1,1,1,1,1,1,1, 1,1,1,1,1,1,1,1,
        1,1,1,1,1,1,1,1, 1,1,1,1,1,1,1,1, 1,1,1,1,1,1,1,1, 1,1,1,1,1,1,1,1,
        /* SOF0: 8 bit, 8x8, one component (id 1, 1x1, table 0) */
        0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x08, 0x00, 0x08, 0x01, 0x01, 0x11, 0x00,
        /* DHT DC 0: the standard luminance DC table */
        0xFF, 0xC4, 0x00, 0x1F, 0x00,
        0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0,
        0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11,
        /* DHT AC 0: a single code "0" for end-of-block */
        0xFF, 0xC4, 0x00, 0x14, 0x10,
        1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0,
        0x00,
        /* SOS: one component, DC 0 / AC 0, spectral 0..63 */
        0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00,
        /* scan: DC diff 0 ("00"), EOB ("0"), padded with ones */
        0x1F,
        0xFF, 0xD9 };                                                   /* EOI */
    char comment[64];
    int n;
    FILE *f;
    if (path == NULL || path[0] == 0) return 0;
    n = snprintf(comment, sizeof comment, "SFScaleSDK stand-in frame %u", ++g_frame);
    f = fopen(path, "wb");
    if (f == NULL) return 0;
    fwrite(head, 1, sizeof head, f);
    fputc(0xFF, f); fputc(0xFE, f); fputc(0, f); fputc(n + 2, f); /* COM */
    fwrite(comment, 1, (size_t)n, f);
    fwrite(tail, 1, sizeof tail, f);
    return fclose(f) == 0 ? 1 : 0;
}

/* Copies s into out as the inside of a JSON string. */
static void json_escape(char *out, size_t size, const char *s)
{
    size_t o = 0;
    for (; *s && o + 7 < size; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') { out[o++] = '\\'; out[o++] = (char)c; }
        else if (c < 0x20) o += (size_t)snprintf(out + o, size - o, "\\u%04x", c);
        else out[o++] = (char)c;
    }
    out[o] = 0;
}

int recognize_file(const char *img, char *outJson, char *outDevice, char *extra)
{
    FILE *f;
    unsigned char buf[4096];
    size_t n, total = 0;
    unsigned long sum = 0;
    int jpeg = 0;
    char requestId[32], code[1024], esc[2100];
    const char *base, *dot;
    (void)extra;

    snprintf(requestId, sizeof requestId, "r-%04u", ++g_request);
    if (outDevice != NULL) snprintf(outDevice, OUT_SIZE, "%s", DEVICE);
    f = img != NULL ? fopen(img, "rb") : NULL;
    if (f != NULL) {
        while ((n = fread(buf, 1, sizeof buf, f)) > 0) {
            if (total == 0 && n >= 2 && buf[0] == 0xFF && buf[1] == 0xD8) jpeg = 1;
            for (size_t i = 0; i < n; i++) sum = sum * 31 + buf[i];
            total += n;
        }
        fclose(f);
    }
    if (!g_inited || !jpeg) {
        /* no picture to recognize: no items */
        snprintf(outJson, OUT_SIZE, "{\"requestId\":\"%s\",\"items\":[]}", requestId);
        return 0;
    }

    base = strrchr(img, '/');
    if (base == NULL) base = strrchr(img, '\\');
    base = base != NULL ? base + 1 : img;
    dot = strrchr(base, '.');
    n = dot != NULL ? (size_t)(dot - base) : strlen(base);
    if (n >= sizeof code) n = sizeof code - 1;
    memcpy(code, base, n);
    code[n] = 0;
    json_escape(esc, sizeof esc, code);

    snprintf(outJson, OUT_SIZE,
             "{\"requestId\":\"%s\",\"items\":[{\"code\":\"%s\",\"name\":\"商品%s\",\"price\":%lu.%02lu,\"confidence\":0.%02lu}]}",
             requestId, esc, esc, (sum % 10000) / 100, sum % 100, 60 + sum % 40);
    return 1;
}

void release(void)
{
    g_inited = 0;
}
