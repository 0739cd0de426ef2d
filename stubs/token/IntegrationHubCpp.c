/*
 * Stand-in for Token's IntegrationHubCpp.dll (the IntegrationHub library) and the Token POS device behind it.
 * Exports the nine functions POSCommunication imports. The device keeps its own state (section table,
 * receipt and Z numbers, the open basket of a split payment) and answers from its own thread through the
 * SerialIn callback, computing every answer from the basket and payments it was sent.
 * Settings (environment): TOKEN_DEVICE_INDEX (0 = X30TR, the default; 1 = 300TR), TOKEN_DEVICE_ID.
 * Strings cross as BSTRs: UTF-16 at p + 8 of a malloc'ed block, byte length as uint32 at p + 4.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <cjson/cJSON.h>

#define EXPORT __attribute__((visibility("default")))
#define SECTION_COUNT 8
#define STATE_EVENT (-1)

typedef void (*serial_in_cb)(int type, uint16_t *value);
typedef void (*device_state_cb)(int connected, uint16_t *id);

typedef struct event
{
    int type;
    char *json;
    struct event *next;
} event;

typedef struct communication
{
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    int running;
    int connected;
    serial_in_cb serial_in;
    device_state_cb device_state;
    event *head, *tail;
} communication;

/* The device: its section table (VAT x100), counters and the basket waiting for payments (300TR). */
static const int section_tax[SECTION_COUNT] = { 2000, 1000, 100, 0, 2000, 1000, 100, 0 };
static pthread_mutex_t device_lock = PTHREAD_MUTEX_INITIALIZER;
static int receipt_no = 0;
static int z_no = 1;
static cJSON *open_basket = NULL;
static long open_total = 0, open_paid = 0;

static int device_index(void)
{
    const char *v = getenv("TOKEN_DEVICE_INDEX");
    return v && *v ? atoi(v) : 0;
}

static const char *device_id(void)
{
    const char *v = getenv("TOKEN_DEVICE_ID");
    return v && *v ? v : "AT0000468783";
}

/* ---- BSTR <-> UTF-8 ---- */
static uint16_t *bstr_from_utf8(const char *s)
{
    size_t n = strlen(s), len = 0, i = 0;
    uint16_t *w = malloc(sizeof(uint16_t) * (2 * n + 1));
    while (i < n)
    {
        unsigned char c = (unsigned char)s[i];
        uint32_t cp;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        cp = extra == 3 ? c & 0x07 : extra == 2 ? c & 0x0F : extra == 1 ? c & 0x1F : c;
        for (i++; extra-- > 0 && i < n; i++)
            cp = (cp << 6) | ((unsigned char)s[i] & 0x3F);
        if (cp >= 0x10000)
        {
            cp -= 0x10000;
            w[len++] = (uint16_t)(0xD800 | (cp >> 10));
            w[len++] = (uint16_t)(0xDC00 | (cp & 0x3FF));
        }
        else
            w[len++] = (uint16_t)cp;
    }
    char *p = malloc(8 + 2 * len + 2);
    *(uint32_t *)(p + 4) = (uint32_t)(2 * len);
    memcpy(p + 8, w, 2 * len);
    ((uint16_t *)(p + 8))[len] = 0;
    free(w);
    return (uint16_t *)(p + 8);
}

static void bstr_free(uint16_t *b)
{
    free((char *)b - 8);
}

static char *utf8_from_bstr(const uint16_t *b)
{
    size_t len = b ? *(const uint32_t *)((const char *)b - 4) / 2 : 0, o = 0;
    char *s = malloc(4 * len + 1);
    for (size_t i = 0; i < len; i++)
    {
        uint32_t cp = b[i];
        if (cp >= 0xD800 && cp < 0xDC00 && i + 1 < len)
            cp = 0x10000 + ((cp - 0xD800) << 10) + (b[++i] - 0xDC00);
        if (cp < 0x80)
            s[o++] = (char)cp;
        else if (cp < 0x800)
        {
            s[o++] = (char)(0xC0 | (cp >> 6));
            s[o++] = (char)(0x80 | (cp & 0x3F));
        }
        else if (cp < 0x10000)
        {
            s[o++] = (char)(0xE0 | (cp >> 12));
            s[o++] = (char)(0x80 | ((cp >> 6) & 0x3F));
            s[o++] = (char)(0x80 | (cp & 0x3F));
        }
        else
        {
            s[o++] = (char)(0xF0 | (cp >> 18));
            s[o++] = (char)(0x80 | ((cp >> 12) & 0x3F));
            s[o++] = (char)(0x80 | ((cp >> 6) & 0x3F));
            s[o++] = (char)(0x80 | (cp & 0x3F));
        }
    }
    s[o] = 0;
    return s;
}

/* ---- the device's own thread: delivers events in order ---- */
static void enqueue(communication *c, int type, char *json)
{
    event *e = calloc(1, sizeof(event));
    e->type = type;
    e->json = json;
    pthread_mutex_lock(&c->lock);
    if (c->tail)
        c->tail->next = e;
    else
        c->head = e;
    c->tail = e;
    pthread_cond_signal(&c->wake);
    pthread_mutex_unlock(&c->lock);
}

static void post(communication *c, int type, cJSON *json)
{
    enqueue(c, type, cJSON_PrintUnformatted(json));
    cJSON_Delete(json);
}

static void *device_thread(void *arg)
{
    communication *c = arg;
    pthread_mutex_lock(&c->lock);
    while (c->running)
    {
        event *e = c->head;
        if (!e)
        {
            pthread_cond_wait(&c->wake, &c->lock);
            continue;
        }
        c->head = e->next;
        if (!c->head)
            c->tail = NULL;
        serial_in_cb serial_in = c->serial_in;
        device_state_cb device_state = c->device_state;
        if (e->type == STATE_EVENT)
            c->connected = e->json[0] != 0;
        pthread_mutex_unlock(&c->lock);

        usleep(20000); /* the device takes a moment to answer */
        uint16_t *value = bstr_from_utf8(e->json);
        if (e->type == STATE_EVENT && device_state)
            device_state(e->json[0] != 0, value);
        else if (e->type != STATE_EVENT && serial_in)
            serial_in(e->type, value);
        bstr_free(value);
        free(e->json);
        free(e);
        pthread_mutex_lock(&c->lock);
    }
    pthread_mutex_unlock(&c->lock);
    /* deleted: drop what was still queued */
    while (c->head)
    {
        event *e = c->head;
        c->head = e->next;
        free(e->json);
        free(e);
    }
    free(c);
    return NULL;
}

static void post_state(communication *c, int connected)
{
    enqueue(c, STATE_EVENT, strdup(connected ? device_id() : ""));
}

static int is_connected(communication *c)
{
    pthread_mutex_lock(&c->lock);
    int connected = c->connected;
    pthread_mutex_unlock(&c->lock);
    return connected;
}

/* ---- sale ---- */
static int int_of(const cJSON *o, const char *key)
{
    const cJSON *v = cJSON_GetObjectItemCaseSensitive(o, key);
    return cJSON_IsNumber(v) ? v->valueint : 0;
}

static cJSON *answer(const cJSON *basket, int status, const char *message)
{
    cJSON *a = cJSON_CreateObject();
    const cJSON *id = cJSON_GetObjectItemCaseSensitive(basket, "basketID");
    cJSON_AddStringToObject(a, "basketID", cJSON_IsString(id) ? id->valuestring : "");
    cJSON_AddNumberToObject(a, "documentType", int_of(basket, "documentType"));
    cJSON_AddNumberToObject(a, "status", status);
    cJSON_AddStringToObject(a, "message", message);
    return a;
}

/* Total of the basket in kuruş, after its adjust; -1 when an item names a section the device lacks. */
static long basket_total(const cJSON *basket)
{
    long total = 0;
    const cJSON *item;
    cJSON_ArrayForEach(item, cJSON_GetObjectItemCaseSensitive(basket, "items"))
    {
        int section = int_of(item, "sectionNo");
        if (section < 1 || section > SECTION_COUNT)
            return -1;
        total += ((long)int_of(item, "price") * int_of(item, "quantity") + 500) / 1000;
    }
    const cJSON *adjust = cJSON_GetObjectItemCaseSensitive(basket, "adjust");
    if (cJSON_IsObject(adjust))
    {
        long value = int_of(adjust, "value");
        long amount = int_of(adjust, "type") == 1 ? (total * value + 5000) / 10000 : value;
        total += int_of(adjust, "discountOrSurcharge") == 1 ? amount : -amount;
    }
    return total;
}

static long payments_sum(const cJSON *payments)
{
    long sum = 0;
    const cJSON *p;
    cJSON_ArrayForEach(p, payments)
        sum += int_of(p, "amount");
    return sum;
}

/* Type 3: the receipt is done, with the payments it took. */
static cJSON *sale_info(const cJSON *basket, const cJSON *payments)
{
    cJSON *a = answer(basket, 0, "OK");
    cJSON_AddNumberToObject(a, "receiptNo", ++receipt_no);
    cJSON_AddNumberToObject(a, "zNo", z_no);
    cJSON_AddNumberToObject(a, "paymentCount", cJSON_GetArraySize(payments));
    cJSON_AddItemToObject(a, "paymentItems", cJSON_Duplicate(payments, 1));
    return a;
}

/* ---- exports ---- */
EXPORT void *createCommunication(uint16_t *companyName)
{
    (void)companyName;
    communication *c = calloc(1, sizeof(communication));
    pthread_mutex_init(&c->lock, NULL);
    pthread_cond_init(&c->wake, NULL);
    c->running = 1;
    pthread_create(&c->thread, NULL, device_thread, c);
    pthread_detach(c->thread);
    return c;
}

/* The device thread finishes the answer it is giving, then frees the object. */
EXPORT void deleteCommunication(void *ptr)
{
    communication *c = ptr;
    if (!c)
        return;
    pthread_mutex_lock(&c->lock);
    c->running = 0;
    c->serial_in = NULL;
    c->device_state = NULL;
    pthread_cond_signal(&c->wake);
    pthread_mutex_unlock(&c->lock);
}

EXPORT void setSerialInCallback(void *ptr, serial_in_cb cb)
{
    communication *c = ptr;
    pthread_mutex_lock(&c->lock);
    c->serial_in = cb;
    pthread_mutex_unlock(&c->lock);
}

/* Once the callback is set, the device reports itself connected. */
EXPORT void setDeviceStateCallback(void *ptr, device_state_cb cb)
{
    communication *c = ptr;
    pthread_mutex_lock(&c->lock);
    c->device_state = cb;
    pthread_mutex_unlock(&c->lock);
    post_state(c, 1);
}

/* The link drops and comes back up. */
EXPORT void reconnect(void *ptr)
{
    communication *c = ptr;
    post_state(c, 0);
    post_state(c, 1);
}

EXPORT int getActiveDeviceIndex(void *ptr)
{
    return is_connected(ptr) ? device_index() : -1;
}

EXPORT uint16_t *getFiscalInfo(void *ptr)
{
    (void)ptr;
    cJSON *info = cJSON_CreateObject(), *sections = cJSON_CreateArray();
    char name[16];
    cJSON_AddNumberToObject(info, "sectionCount", SECTION_COUNT);
    for (int i = 0; i < SECTION_COUNT; i++)
    {
        cJSON *s = cJSON_CreateObject();
        snprintf(name, sizeof name, "KISIM %d", i + 1);
        cJSON_AddNumberToObject(s, "sectionNo", i + 1);
        cJSON_AddStringToObject(s, "name", name);
        cJSON_AddNumberToObject(s, "taxPercent", section_tax[i]);
        cJSON_AddNumberToObject(s, "price", 0);
        cJSON_AddNumberToObject(s, "limit", 0);
        cJSON_AddItemToArray(sections, s);
    }
    cJSON_AddItemToObject(info, "sections", sections);
    cJSON_AddNumberToObject(info, "pluCount", 0);
    cJSON_AddItemToObject(info, "plus", cJSON_CreateArray());
    char *json = cJSON_PrintUnformatted(info);
    uint16_t *b = bstr_from_utf8(json);
    free(json);
    cJSON_Delete(info);
    return b;
}

EXPORT int sendBasket(void *ptr, uint16_t *jsonData)
{
    communication *c = ptr;
    if (!is_connected(c))
        return 0;
    char *text = utf8_from_bstr(jsonData);
    cJSON *basket = cJSON_Parse(text);
    free(text);
    if (!cJSON_IsObject(basket))
    {
        cJSON_Delete(basket);
        return 0;
    }

    pthread_mutex_lock(&device_lock);
    if (open_basket)
    {
        /* busy with a basket waiting for its payments */
        pthread_mutex_unlock(&device_lock);
        cJSON_Delete(basket);
        return 0;
    }
    const cJSON *payments = cJSON_GetObjectItemCaseSensitive(basket, "paymentItems");
    long total = basket_total(basket), paid = payments_sum(payments);
    int items = cJSON_GetArraySize(cJSON_GetObjectItemCaseSensitive(basket, "items"));
    if (items == 0 || total < 0)
        post(c, 3, answer(basket, 2, items == 0 ? "Basket has no items" : "Unknown section"));
    else if (cJSON_GetArraySize(payments) == 0 && device_index() == 1)
    {
        /* 300TR: the payments follow through sendPayment */
        open_basket = cJSON_Duplicate(basket, 1);
        cJSON_ReplaceItemInObjectCaseSensitive(open_basket, "paymentItems", cJSON_CreateArray());
        open_total = total;
        open_paid = 0;
        post(c, 1, answer(basket, 0, "OK"));
    }
    else if (paid < total)
    {
        char message[96];
        snprintf(message, sizeof message, "Payments %ld do not cover the total %ld", paid, total);
        post(c, 3, answer(basket, 2, message));
    }
    else
        post(c, 3, sale_info(basket, payments));
    pthread_mutex_unlock(&device_lock);
    cJSON_Delete(basket);
    return 1;
}

EXPORT int sendPayment(void *ptr, uint16_t *jsonData)
{
    communication *c = ptr;
    if (!is_connected(c) || device_index() != 1)
        return 0;
    char *text = utf8_from_bstr(jsonData);
    cJSON *payment = cJSON_Parse(text);
    free(text);
    pthread_mutex_lock(&device_lock);
    int taken = open_basket != NULL && cJSON_IsObject(payment);
    if (taken && cJSON_IsTrue(cJSON_GetObjectItemCaseSensitive(payment, "isVoid")))
    {
        post(c, 3, answer(open_basket, -1, "Cancelled"));
        cJSON_Delete(open_basket);
        open_basket = NULL;
    }
    else if (taken)
    {
        long amount = int_of(payment, "amount");
        cJSON *status = answer(open_basket, amount > 0 ? 0 : 2, amount > 0 ? "OK" : "Invalid amount");
        if (amount > 0)
        {
            open_paid += amount;
            cJSON_AddItemToArray(cJSON_GetObjectItemCaseSensitive(open_basket, "paymentItems"), cJSON_Duplicate(payment, 1));
        }
        cJSON_AddNumberToObject(status, "amount", amount);
        cJSON_AddNumberToObject(status, "remaining", open_total > open_paid ? open_total - open_paid : 0);
        post(c, 10, status);
        if (open_paid >= open_total)
        {
            post(c, 3, sale_info(open_basket, cJSON_GetObjectItemCaseSensitive(open_basket, "paymentItems")));
            cJSON_Delete(open_basket);
            open_basket = NULL;
        }
    }
    pthread_mutex_unlock(&device_lock);
    cJSON_Delete(payment);
    return taken;
}
