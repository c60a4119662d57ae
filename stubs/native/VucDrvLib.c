/*
 * スタンドイン: 電卓の USB ドライバ（VucDrvLib.dll）。Mono は実行ファイルの横の libVucDrvLib.so を使う。
 * 電卓は、このライブラリと同じフォルダに説明ファイル calculator.txt があるときだけ接続されている。
 * 説明ファイル（1行に1項目、"キー=値"）:
 *   Model=機種名  FirmwareVersion=版  MacAddress=00:1A:2B:3C:4D:5E
 *   FreeSize=空き容量(バイト)  UsedSize=使用容量(バイト)
 *   Content=機能番号,サブ機能番号,版,サイズ   （導入済みコンテンツ。何行でも）
 * コンテンツ一覧（CMD_CONT_LIST の応答の文字）は、導入済みコンテンツ1件につき
 *   "機能番号,サブ機能番号,版\n"
 * を並べたもの。書き込まれたファイルの1行目が "EDULIB func_num=F sub_func_num=S version=V" なら
 * そのコンテンツを一覧に加え（同じ機能番号は置き換え、" seq=N" の2ファイル目以降は足す）、
 * "EDULIB firmware version=V" なら版を更新する。
 * 書き込み・削除の結果は説明ファイルに書き戻す。
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define HDR 6
#define PKT 512
#define MAX_CONTENTS 64
#define QUEUE 64

enum { CMD_TRANS_FILE = 0x05, CMD_CHK_STS = 0x06, CMD_UPDATE = 0x08, CMD_PROGRESS = 0x09, CMD_GET_MAC = 0x0B,
       CMD_SET_PACKET_SIZE = 0x0D, CMD_DLT = 0x10, CMD_PRODUCT_NO = 0x11, CMD_CONT_LIST = 0x12,
       CMD_STO_INFO = 0x13, CMD_PRODUCT_VER = 0x14 };
enum { OP_NORMAL = 0, OP_START = 1, OP_ERROR = 2, OP_ONGOING = 3, OP_COMPLETE = 4 };
enum { UTS_CMDCTRL_BOOT = 4, UTS_VERIFYING = 7, UTS_UPDATE_SUCCESS = 8, UTS_UPDATE_FAILURE = 9 };
enum { UPD_BASEROM = 0, UPD_EXTN = 3 };

typedef struct { char func[32], sub[32], ver[32]; unsigned long long size; } content_t;

typedef struct {
    char model[64], version[32], mac[32];
    unsigned long long free_size, used_size;
    content_t contents[MAX_CONTENTS];
    int count;
} calc_t;

typedef struct { unsigned char data[PKT]; unsigned len; } packet_t;

typedef struct {
    uint32_t speed, bulkInMaxPacketSize, bulkOutMaxPacketSize, bulkInPipeMaxTransferSize, bulkOutPipeMaxTransferSize;
    unsigned char deviceDesc[18];
} device_status_t;

typedef void (*notify_t)(uint32_t message, const uint16_t *deviceName);

static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cond = PTHREAD_COND_INITIALIZER;
static packet_t queue[QUEUE];
static int q_head, q_count, is_open;
static int upd_mode;
static unsigned char *recv_buf;
static unsigned long long recv_size, recv_len;
static const char *DEVICE_NAME = "VUC-CALCULATOR-0001";

static void desc_path(char *path, size_t size)
{
    Dl_info info;
    const char *slash;
    dladdr((void *)desc_path, &info);
    slash = strrchr(info.dli_fname, '/');
    snprintf(path, size, "%.*scalculator.txt", slash ? (int)(slash - info.dli_fname + 1) : 0, info.dli_fname);
}

static int load(calc_t *c)
{
    char path[4096], line[512];
    FILE *fp;
    memset(c, 0, sizeof *c);
    desc_path(path, sizeof path);
    if ((fp = fopen(path, "r")) == NULL) return -1;
    while (fgets(line, sizeof line, fp) != NULL) {
        char *v = strchr(line, '=');
        if (v == NULL) continue;
        *v++ = '\0';
        v[strcspn(v, "\r\n")] = '\0';
        if (strcmp(line, "Model") == 0) snprintf(c->model, sizeof c->model, "%s", v);
        else if (strcmp(line, "FirmwareVersion") == 0) snprintf(c->version, sizeof c->version, "%s", v);
        else if (strcmp(line, "MacAddress") == 0) snprintf(c->mac, sizeof c->mac, "%s", v);
        else if (strcmp(line, "FreeSize") == 0) c->free_size = strtoull(v, NULL, 10);
        else if (strcmp(line, "UsedSize") == 0) c->used_size = strtoull(v, NULL, 10);
        else if (strcmp(line, "Content") == 0 && c->count < MAX_CONTENTS) {
            content_t *e = &c->contents[c->count++];
            sscanf(v, "%31[^,],%31[^,],%31[^,],%llu", e->func, e->sub, e->ver, &e->size);
        }
    }
    fclose(fp);
    return 0;
}

static void save(const calc_t *c)
{
    char path[4096];
    FILE *fp;
    int i;
    desc_path(path, sizeof path);
    if ((fp = fopen(path, "w")) == NULL) return;
    fprintf(fp, "Model=%s\nFirmwareVersion=%s\nMacAddress=%s\nFreeSize=%llu\nUsedSize=%llu\n",
            c->model, c->version, c->mac, c->free_size, c->used_size);
    for (i = 0; i < c->count; i++)
        fprintf(fp, "Content=%s,%s,%s,%llu\n", c->contents[i].func, c->contents[i].sub, c->contents[i].ver, c->contents[i].size);
    fclose(fp);
}

/* 応答パケットを読み出し待ちの列に積む（呼び出し側が mutex を持つ） */
static void reply(unsigned char cmd, unsigned char opt, const void *data, unsigned len)
{
    packet_t *p;
    if (q_count == QUEUE) return;
    p = &queue[(q_head + q_count++) % QUEUE];
    if (len > PKT - HDR) len = PKT - HDR;
    p->data[0] = 0xFF; p->data[1] = 0xFF; p->data[2] = cmd; p->data[3] = opt;
    p->data[4] = (unsigned char)(len & 0xFF); p->data[5] = (unsigned char)(len >> 8);
    if (len) memcpy(p->data + HDR, data, len);
    p->len = HDR + len;
    pthread_cond_broadcast(&cond);
}

static void reply_list(const calc_t *c)
{
    char text[MAX_CONTENTS * 100] = "";
    size_t off, n, total;
    int i;
    for (i = 0; i < c->count; i++) {
        size_t used = strlen(text);
        snprintf(text + used, sizeof text - used, "%s,%s,%s\n", c->contents[i].func, c->contents[i].sub, c->contents[i].ver);
    }
    total = strlen(text);
    reply(CMD_CONT_LIST, OP_START, NULL, 0);
    for (off = 0; off + (PKT - HDR) < total; off += n) {
        n = PKT - HDR;
        reply(CMD_CONT_LIST, OP_ONGOING, text + off, (unsigned)n);
    }
    reply(CMD_CONT_LIST, OP_COMPLETE, text + off, (unsigned)(total - off));
}

static void parse_mac(const char *mac, unsigned char out[6])
{
    unsigned v[6] = {0};
    int i;
    sscanf(mac, "%x:%x:%x:%x:%x:%x", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5]);
    for (i = 0; i < 6; i++) out[i] = (unsigned char)v[i];
}

static const char *token(const char *line, const char *key, char *out, size_t size)
{
    const char *p = strstr(line, key);
    size_t n;
    out[0] = '\0';
    if (p == NULL) return NULL;
    p += strlen(key);
    n = strcspn(p, " \r\n");
    snprintf(out, size, "%.*s", (int)(n < size ? n : size - 1), p);
    return out;
}

/* 受信を終えたファイルを書き込む */
static int finish_update(void)
{
    calc_t c;
    char line[256] = "", func[32], sub[32], ver[32];
    size_t n = recv_len < sizeof line - 1 ? (size_t)recv_len : sizeof line - 1;
    int i;
    if (load(&c) != 0) return -1;
    if (recv_buf != NULL) memcpy(line, recv_buf, n);
    line[strcspn(line, "\n")] = '\0';
    if (strncmp(line, "EDULIB ", 7) != 0) return 0;
    if (upd_mode == UPD_BASEROM || strstr(line, " firmware ") != NULL) {
        if (token(line, "version=", ver, sizeof ver)) snprintf(c.version, sizeof c.version, "%s", ver);
    } else if (token(line, "func_num=", func, sizeof func)) {
        if (recv_len > c.free_size) return -1;
        token(line, "sub_func_num=", sub, sizeof sub);
        token(line, "version=", ver, sizeof ver);
        char seq[16];
        for (i = 0; i < c.count && strcmp(c.contents[i].func, func) != 0; i++) ;
        if (i == c.count) { if (c.count == MAX_CONTENTS) return -1; c.count++; c.contents[i].size = 0; }
        else if (token(line, "seq=", seq, sizeof seq) == NULL || atoi(seq) <= 1) {
            /* 1ファイル目は置き換え、2ファイル目からは同じコンテンツに足す */
            c.free_size += c.contents[i].size; c.used_size -= c.contents[i].size; c.contents[i].size = 0;
        }
        snprintf(c.contents[i].func, sizeof c.contents[i].func, "%s", func);
        snprintf(c.contents[i].sub, sizeof c.contents[i].sub, "%s", sub);
        snprintf(c.contents[i].ver, sizeof c.contents[i].ver, "%s", ver);
        c.contents[i].size += recv_len;
        c.free_size -= recv_len;
        c.used_size += recv_len;
    }
    save(&c);
    return 0;
}

static int delete_contents(int all, const char *key)
{
    calc_t c;
    int i, found = 0;
    if (load(&c) != 0) return -1;
    for (i = 0; i < c.count; ) {
        char id[64];
        snprintf(id, sizeof id, "%04d,", atoi(c.contents[i].func));
        if (all || strncmp(id, key, 5) == 0) {
            c.free_size += c.contents[i].size;
            c.used_size -= c.contents[i].size;
            c.contents[i] = c.contents[--c.count];
            found = 1;
        } else i++;
    }
    save(&c);
    return all || found ? 0 : -1;
}

static void handle_packet(const unsigned char *buf, unsigned len)
{
    calc_t c;
    unsigned char cmd = buf[2], opt = buf[3];
    const unsigned char *data = buf + HDR;
    unsigned dlen = len > HDR ? len - HDR : 0;
    switch (cmd) {
    case CMD_CHK_STS:
        reply(CMD_CHK_STS, UTS_CMDCTRL_BOOT, NULL, 0);
        break;
    case CMD_PRODUCT_NO:
        if (load(&c) == 0) reply(cmd, OP_NORMAL, c.model, (unsigned)strlen(c.model)); else reply(cmd, OP_ERROR, NULL, 0);
        break;
    case CMD_GET_MAC:
        if (load(&c) == 0) { unsigned char mac[6]; parse_mac(c.mac, mac); reply(cmd, OP_NORMAL, mac, 6); }
        break;
    case CMD_PRODUCT_VER:
        if (load(&c) == 0) reply(cmd, OP_NORMAL, c.version, (unsigned)strlen(c.version)); else reply(cmd, OP_ERROR, NULL, 0);
        break;
    case CMD_STO_INFO:
        if (load(&c) == 0) {
            unsigned char sizes[16];
            memcpy(sizes, &c.free_size, 8);
            memcpy(sizes + 8, &c.used_size, 8);
            reply(cmd, OP_NORMAL, sizes, 16);
        } else reply(cmd, OP_ERROR, NULL, 0);
        break;
    case CMD_CONT_LIST:
        if (load(&c) == 0) reply_list(&c); else reply(cmd, OP_ERROR, NULL, 0);
        break;
    case CMD_DLT: {
        char key[16] = "";
        memcpy(key, data, dlen < sizeof key - 1 ? dlen : sizeof key - 1);
        reply(cmd, delete_contents(opt == 3, key) == 0 ? OP_NORMAL : OP_ERROR, NULL, 0);
        break;
    }
    case CMD_UPDATE:
        upd_mode = opt;
        free(recv_buf);
        recv_buf = NULL;
        recv_size = recv_len = 0;
        reply(CMD_TRANS_FILE, 0x01, NULL, 0);
        break;
    case CMD_TRANS_FILE:
        if (opt == 0x0E && dlen >= 8) {
            memcpy(&recv_size, data, 8);
            recv_buf = malloc(recv_size ? recv_size : 1);
            recv_len = 0;
            break;
        }
        if (recv_buf != NULL && recv_len + dlen <= recv_size) {
            memcpy(recv_buf + recv_len, data, dlen);
            recv_len += dlen;
        }
        if (recv_size) reply(CMD_PROGRESS, (unsigned char)(recv_len * 100 / recv_size), NULL, 0);
        if (opt == 0x05) {
            reply(CMD_CHK_STS, UTS_VERIFYING, NULL, 0);
            reply(CMD_CHK_STS, finish_update() == 0 ? UTS_UPDATE_SUCCESS : UTS_UPDATE_FAILURE, NULL, 0);
        }
        break;
    default:
        break;
    }
}

int VucLibInitialize(void) { return 0; }

int VucLibFinalize(void) { return 0; }

int VucLibEnumrateDevice(notify_t callback, uint32_t reserve)
{
    calc_t c;
    uint16_t name[64];
    size_t i;
    if (load(&c) != 0 || callback == NULL) return 0;
    for (i = 0; DEVICE_NAME[i] && i < 63; i++) name[i] = (uint16_t)DEVICE_NAME[i];
    name[i] = 0;
    callback(2 /* DeviceEnum */, name);
    return 0;
}

void *VucLibGetHandleFromDeviceName(const uint16_t *deviceName)
{
    return is_open ? (void *)&is_open : NULL;
}

void *VucLibOpenDevice(const uint16_t *deviceName, uint32_t reset)
{
    calc_t c;
    if (load(&c) != 0) return NULL;
    pthread_mutex_lock(&mutex);
    is_open = 1;
    q_head = q_count = 0;
    pthread_mutex_unlock(&mutex);
    return (void *)&is_open;
}

int VucLibCloseDevice(void *handle)
{
    pthread_mutex_lock(&mutex);
    is_open = 0;
    q_count = 0;
    pthread_cond_broadcast(&cond);
    pthread_mutex_unlock(&mutex);
    return 0;
}

int VucLibReadData(void *handle, unsigned char *buffer, uint32_t length, uint32_t *transferred)
{
    packet_t *p;
    pthread_mutex_lock(&mutex);
    while (is_open && q_count == 0) pthread_cond_wait(&cond, &mutex);
    if (!is_open) { pthread_mutex_unlock(&mutex); *transferred = 0; return -1; }
    p = &queue[q_head];
    q_head = (q_head + 1) % QUEUE;
    q_count--;
    *transferred = p->len < length ? p->len : length;
    memcpy(buffer, p->data, *transferred);
    pthread_mutex_unlock(&mutex);
    return 0;
}

int VucLibWriteData(void *handle, const unsigned char *buffer, uint32_t length, uint32_t *transferred, uint32_t addZip)
{
    if (length < HDR || buffer[0] != 0xFF || buffer[1] != 0xFF) return -1;
    pthread_mutex_lock(&mutex);
    if (!is_open) { pthread_mutex_unlock(&mutex); return -1; }
    handle_packet(buffer, length);
    pthread_mutex_unlock(&mutex);
    *transferred = length;
    return 0;
}

int VucLibGetDeviceStatus(void *handle, device_status_t *status)
{
    if (!is_open) return -1;
    memset(status, 0, sizeof *status);
    status->speed = 2;
    status->bulkInMaxPacketSize = PKT;
    status->bulkOutMaxPacketSize = PKT;
    status->bulkInPipeMaxTransferSize = PKT;
    status->bulkOutPipeMaxTransferSize = PKT;
    return 0;
}
