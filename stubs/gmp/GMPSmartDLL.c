/*
 * Stand-in for Ingenico's GMPSmartDLL.dll (the GMP3 DLL) and the fiscal ECR behind it.
 * Exports the functions IngenicoManager calls, with the C signatures of its DllImports. Each interface
 * (by id) is a link to one ECR, which keeps its pairing, VAT table (8 tax-rate slots, percent x100),
 * 12 departments, the open transaction and its receipt and Z numbers; every answer is computed from
 * what it was sent. Setting (environment): GMP_PAPER_OUT=1 makes the printer report no paper.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <cjson/cJSON.h>

#define EXPORT __attribute__((visibility("default")))

#define ERR_SUCCESS 0x00
#define ERR_ALREADY_DONE 0x12
#define ERR_INVALID_PARAM 0x801
#define ERR_INVALID_SEQUENCE 0x803
#define ERR_NO_RECORD 0x807
#define ERR_RECEIPT_LIMIT 0x813
#define ERR_PAYMENT_FOUND 0x815
#define ERR_APP_ALREADY_DONE 0x820
#define ERR_PAPER_OUT 0x830
#define ERR_NO_HANDLE 0x925
#define ERR_PAYMENT_CANT_VOID 0x935
#define ERR_UNKNOWN_INTERFACE 0xF010
#define ERR_PAIRING_REQUIRED 0xF020

#define STATE_BIT_NO_PAPER 0x20
#define FLG_BEFORE_MF_PRINTED 0x04
#define TAX_SLOTS 8
#define DEPT_SLOTS 12
#define MAX_INTERFACES 64
#define MAX_LINES 100
#define UNIQUE_ID_LEN 24

typedef struct
{
    uint64_t handle; /* 0: no open transaction */
    int ticket_type, header_done, totals_done, mf_done, voided;
    unsigned flags;
    uint64_t options;
    uint8_t unique_id[UNIQUE_ID_LEN];
    cJSON *lines, *payments, *documents;
} transaction;

typedef struct
{
    char name[32];
    int tax_index, luch_voucher;
    double price, limit;
} department;

typedef struct
{
    int used, paired;
    uint32_t handle;
    char id[64];
    int tax_rates[TAX_SLOTS];
    department depts[DEPT_SLOTS];
    transaction trx;
    uint32_t trx_seq;
    int receipt_no, z_no;
    cJSON *last_trans;
} ecr;

static pthread_mutex_t device_lock = PTHREAD_MUTEX_INITIALIZER;
static ecr ecrs[MAX_INTERFACES];
static uint32_t next_interface_handle = 0x1000;
static uint32_t unique_seq;

static void release(int *unused)
{
    (void)unused;
    pthread_mutex_unlock(&device_lock);
}

/* Every export holds the device lock until it returns. */
#define LOCK                            \
    pthread_mutex_lock(&device_lock);   \
    int guard __attribute__((cleanup(release))) = 0; \
    (void)guard

static int paper_out(void)
{
    const char *v = getenv("GMP_PAPER_OUT");
    return v && *v == '1';
}

static ecr *find(uint32_t handle)
{
    for (int i = 0; i < MAX_INTERFACES; i++)
        if (ecrs[i].used && ecrs[i].handle == handle)
            return &ecrs[i];
    return NULL;
}

static uint32_t open_trx(uint32_t hInt, uint64_t hTrx, ecr **e)
{
    *e = find(hInt);
    if (!*e)
        return ERR_UNKNOWN_INTERFACE;
    return (*e)->trx.handle != 0 && (*e)->trx.handle == hTrx ? ERR_SUCCESS : ERR_NO_HANDLE;
}

static void put(char *out, int len, cJSON *json)
{
    if (out && len > 0)
    {
        char *text = cJSON_PrintUnformatted(json);
        snprintf(out, (size_t)len, "%s", text);
        free(text);
    }
    cJSON_Delete(json);
}

static double num(const cJSON *o, const char *key)
{
    const cJSON *v = cJSON_GetObjectItemCaseSensitive(o, key);
    return cJSON_IsNumber(v) ? v->valuedouble : 0;
}

static const char *str(const cJSON *o, const char *key)
{
    const char *s = cJSON_GetStringValue(cJSON_GetObjectItemCaseSensitive(o, key));
    return s ? s : "";
}

static int all_digits(const char *s, size_t len)
{
    if (strlen(s) != len)
        return 0;
    for (; *s; s++)
        if (*s < '0' || *s > '9')
            return 0;
    return 1;
}

/* ---- the ticket ---- */
static long line_amount(const cJSON *line)
{
    if (cJSON_IsTrue(cJSON_GetObjectItemCaseSensitive(line, "voided")))
        return 0;
    return (long)((num(line, "price") * num(line, "count") + 500) / 1000) - (long)num(line, "discount");
}

static long ticket_total(const transaction *t, long *tax)
{
    long total = 0;
    const cJSON *line;
    if (tax)
        *tax = 0;
    cJSON_ArrayForEach(line, t->lines)
    {
        long amount = line_amount(line), rate = (long)num(line, "vatRate");
        total += amount;
        if (tax)
            *tax += amount * rate / (10000 + rate);
    }
    return total;
}

static long ticket_paid(const transaction *t)
{
    long paid = 0;
    const cJSON *p;
    cJSON_ArrayForEach(p, t->payments)
        paid += (long)num(p, "payAmount");
    return paid;
}

static cJSON *ticket_json(const ecr *e)
{
    const transaction *t = &e->trx;
    cJSON *j = cJSON_CreateObject(), *line;
    long tax, total = ticket_total(t, &tax);
    cJSON_AddNumberToObject(j, "handle", (double)t->handle);
    cJSON_AddNumberToObject(j, "ticketType", t->ticket_type);
    cJSON_AddNumberToObject(j, "transactionFlags", t->flags);
    cJSON_AddNumberToObject(j, "FNo", e->receipt_no + 1);
    cJSON_AddNumberToObject(j, "ZNo", e->z_no);
    cJSON_AddNumberToObject(j, "TotalReceiptAmount", total);
    cJSON_AddNumberToObject(j, "TotalReceiptTax", tax);
    cJSON_AddNumberToObject(j, "TotalReceiptPayment", ticket_paid(t));
    cJSON_AddNumberToObject(j, "numberOfItemsInThis", cJSON_GetArraySize(t->lines));
    cJSON_AddNumberToObject(j, "numberOfPaymentsInThis", cJSON_GetArraySize(t->payments));
    cJSON_AddBoolToObject(j, "voided", t->voided);
    cJSON_AddItemToObject(j, "SaleInfo", cJSON_Duplicate(t->lines, 1));
    cJSON_ArrayForEach(line, cJSON_GetObjectItemCaseSensitive(j, "SaleInfo"))
        cJSON_AddNumberToObject(line, "amount", line_amount(line));
    cJSON_AddItemToObject(j, "stPayment", cJSON_Duplicate(t->payments, 1));
    for (cJSON *doc = t->documents->child; doc; doc = doc->next)
        cJSON_AddItemToObject(j, doc->string, cJSON_Duplicate(doc, 1));
    return j;
}

/* A change of the ticket is possible until its totals are printed. */
static uint32_t editable(const transaction *t)
{
    return t->totals_done || t->voided ? ERR_INVALID_SEQUENCE : ERR_SUCCESS;
}

static uint32_t add_line(ecr *e, const char *type, int dept, const char *name, double price, double count, int vat_rate)
{
    if (cJSON_GetArraySize(e->trx.lines) >= MAX_LINES)
        return ERR_RECEIPT_LIMIT;
    cJSON *line = cJSON_CreateObject();
    cJSON_AddStringToObject(line, "itemType", type);
    cJSON_AddNumberToObject(line, "deptIndex", dept);
    cJSON_AddStringToObject(line, "name", name);
    cJSON_AddNumberToObject(line, "price", price);
    cJSON_AddNumberToObject(line, "count", count);
    cJSON_AddNumberToObject(line, "discount", 0);
    cJSON_AddNumberToObject(line, "vatRate", vat_rate);
    cJSON_AddBoolToObject(line, "voided", 0);
    cJSON_AddItemToArray(e->trx.lines, line);
    return ERR_SUCCESS;
}

static void set_document(transaction *t, const char *key, cJSON *doc)
{
    cJSON_DeleteItemFromObjectCaseSensitive(t->documents, key);
    cJSON_AddItemToObject(t->documents, key, doc);
}

static void end_transaction(transaction *t)
{
    cJSON_Delete(t->lines);
    cJSON_Delete(t->payments);
    cJSON_Delete(t->documents);
    memset(t, 0, sizeof *t);
}

static cJSON *department_json(const ecr *e, int i)
{
    const department *d = &e->depts[i];
    cJSON *j = cJSON_CreateObject();
    cJSON_AddNumberToObject(j, "deptIndex", i);
    cJSON_AddStringToObject(j, "szDeptName", d->name);
    cJSON_AddNumberToObject(j, "u8TaxIndex", d->tax_index);
    cJSON_AddNumberToObject(j, "vatRate", e->tax_rates[d->tax_index] / 100.0); /* percent */
    cJSON_AddNumberToObject(j, "iCurrencyType", 949);
    cJSON_AddNumberToObject(j, "iUnitType", 0);
    cJSON_AddNumberToObject(j, "u64Limit", d->limit);
    cJSON_AddNumberToObject(j, "u64Price", d->price);
    cJSON_AddNumberToObject(j, "bLuchVoucher", d->luch_voucher);
    return j;
}

/* ---- interfaces and pairing ---- */
EXPORT uint32_t Json_FP3_CreateInterface(uint32_t *phInt, const char *szID, uint8_t isDefault, const char *szJsonXmlData)
{
    LOCK;
    (void)isDefault;
    cJSON *config = cJSON_Parse(szJsonXmlData);
    int valid = cJSON_IsObject(config) && szID && *szID && strlen(szID) < sizeof ecrs[0].id;
    cJSON_Delete(config);
    if (!valid)
        return ERR_INVALID_PARAM;
    ecr *e = NULL;
    for (int i = 0; i < MAX_INTERFACES && !e; i++)
        if (!ecrs[i].used)
            e = &ecrs[i];
    if (!e)
        return ERR_INVALID_PARAM;

    static const int rates[TAX_SLOTS] = { 2000, 1000, 100, 0, 0, 0, 0, 0 };
    memset(e, 0, sizeof *e);
    e->used = 1;
    e->handle = next_interface_handle++;
    snprintf(e->id, sizeof e->id, "%s", szID);
    memcpy(e->tax_rates, rates, sizeof rates);
    for (int i = 0; i < DEPT_SLOTS; i++)
    {
        snprintf(e->depts[i].name, sizeof e->depts[i].name, "DEPARTMAN %d", i + 1);
        e->depts[i].tax_index = i < 4 ? i : 0;
    }
    e->z_no = 1;
    *phInt = e->handle;
    return ERR_SUCCESS;
}

EXPORT uint32_t FP3_GetInterfaceHandleByID(uint32_t *phInt, const char *szID)
{
    LOCK;
    for (int i = 0; i < MAX_INTERFACES; i++)
        if (ecrs[i].used && strcmp(ecrs[i].id, szID) == 0)
        {
            *phInt = ecrs[i].handle;
            return ERR_SUCCESS;
        }
    return ERR_UNKNOWN_INTERFACE;
}

EXPORT uint32_t FP3_RemoveInterfaceByHandle(uint32_t hInt)
{
    LOCK;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    end_transaction(&e->trx);
    cJSON_Delete(e->last_trans);
    e->used = 0;
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_StartPairingInit(uint32_t hInt, const char *szPairing, char *szPairingResp, int PairingRespLen)
{
    LOCK;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    cJSON *pairing = cJSON_Parse(szPairing);
    if (!cJSON_IsObject(pairing) || !*str(pairing, "orderNumber") || !all_digits(str(pairing, "date"), 8)
        || !all_digits(str(pairing, "time"), 6))
    {
        cJSON_Delete(pairing);
        return ERR_INVALID_PARAM;
    }
    e->paired = 1;
    cJSON_AddStringToObject(pairing, "status", "paired");
    put(szPairingResp, PairingRespLen, pairing);
    return ERR_SUCCESS;
}

EXPORT uint32_t FP3_IsGmpPairingDone(uint32_t hInt)
{
    LOCK;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    return e->paired ? ERR_SUCCESS : ERR_PAIRING_REQUIRED;
}

EXPORT uint32_t Json_FP3_Echo(uint32_t hInt, char *szEcho_Out, int EchoLen_Out, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    cJSON *echo = cJSON_CreateObject();
    cJSON_AddNumberToObject(echo, "status", paper_out() ? STATE_BIT_NO_PAPER : 0);
    cJSON_AddBoolToObject(echo, "paired", e->paired);
    cJSON_AddBoolToObject(echo, "transactionOpen", e->trx.handle != 0);
    cJSON_AddNumberToObject(echo, "ZNo", e->z_no);
    put(szEcho_Out, EchoLen_Out, echo);
    return ERR_SUCCESS;
}

EXPORT uint32_t GenerateUniqueID(uint8_t *szPath)
{
    LOCK;
    uint32_t seq = ++unique_seq;
    uint64_t now = (uint64_t)time(NULL);
    memset(szPath, 0, UNIQUE_ID_LEN);
    memcpy(szPath, &now, sizeof now);
    memcpy(szPath + sizeof now, &seq, sizeof seq);
    return ERR_SUCCESS;
}

EXPORT void GetErrorMessage(uint32_t ErrorCode, char *Buffer)
{
    const char *text;
    switch (ErrorCode)
    {
    case ERR_SUCCESS: text = "SUCCESS"; break;
    case ERR_ALREADY_DONE: text = "ALREADY DONE"; break;
    case ERR_INVALID_PARAM: text = "INVALID PARAMETER"; break;
    case ERR_INVALID_SEQUENCE: text = "INVALID SEQUENCE"; break;
    case ERR_NO_RECORD: text = "NO RECORD"; break;
    case ERR_RECEIPT_LIMIT: text = "RECEIPT LIMIT EXCEEDED"; break;
    case ERR_PAYMENT_FOUND: text = "PAYMENT FOUND"; break;
    case ERR_APP_ALREADY_DONE: text = "TRANSACTION STILL OPEN"; break;
    case ERR_PAPER_OUT: text = "NO PAPER"; break;
    case ERR_NO_HANDLE: text = "NO HANDLE - NEED FP3_START"; break;
    case ERR_PAYMENT_CANT_VOID: text = "PAYMENT CAN NOT VOID"; break;
    case ERR_UNKNOWN_INTERFACE: text = "UNKNOWN INTERFACE"; break;
    case ERR_PAIRING_REQUIRED: text = "PAIRING REQUIRED"; break;
    default: text = "UNKNOWN ERROR"; break;
    }
    snprintf(Buffer, 256, "%s", text);
}

/* ---- VAT table and departments ---- */
EXPORT uint32_t Json_FP3_GetTaxRates_Ex(uint32_t hInt, uint8_t offsetOfTaxRates, int *pNumberOfTotalRecords,
    int *pNumberOfTotalRecordsReceived, const char *pJsonTaxRate, char *szJsonTaxRate_Out, int JsonTaxRateLen_Out,
    int NumberOfRecordsRequested)
{
    LOCK;
    (void)pJsonTaxRate;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    if (offsetOfTaxRates >= TAX_SLOTS || NumberOfRecordsRequested <= 0)
        return ERR_INVALID_PARAM;
    cJSON *rates = cJSON_CreateArray();
    int n = 0;
    for (int i = offsetOfTaxRates; i < TAX_SLOTS && n < NumberOfRecordsRequested; i++, n++)
    {
        cJSON *rate = cJSON_CreateObject();
        cJSON_AddNumberToObject(rate, "index", i);
        cJSON_AddNumberToObject(rate, "taxRate", e->tax_rates[i]);
        cJSON_AddItemToArray(rates, rate);
    }
    *pNumberOfTotalRecords = TAX_SLOTS;
    *pNumberOfTotalRecordsReceived = n;
    put(szJsonTaxRate_Out, JsonTaxRateLen_Out, rates);
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_GetDepartments_Ex(uint32_t hInt, uint8_t offsetOfDepartments, int *pNumberOfTotalDepartments,
    int *pNumberOfTotalDepartmentsReceived, const char *pJsonDepartments, char *szJsonDepartments_Out,
    int JsonDepartmentsLen_Out, int NumberOfDepartmentRequested)
{
    LOCK;
    (void)pJsonDepartments;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    if (offsetOfDepartments >= DEPT_SLOTS || NumberOfDepartmentRequested <= 0)
        return ERR_INVALID_PARAM;
    cJSON *depts = cJSON_CreateArray();
    int n = 0;
    for (int i = offsetOfDepartments; i < DEPT_SLOTS && n < NumberOfDepartmentRequested; i++, n++)
        cJSON_AddItemToArray(depts, department_json(e, i));
    *pNumberOfTotalDepartments = DEPT_SLOTS;
    *pNumberOfTotalDepartmentsReceived = n;
    put(szJsonDepartments_Out, JsonDepartmentsLen_Out, depts);
    return ERR_SUCCESS;
}

/* Answers a root object with a departments array, from the request's fromIndex / startIndex. */
EXPORT uint32_t Json_FP3_GetDepartments(uint32_t hInt, uint8_t *pNumberOfTotalDepartments,
    uint8_t *pNumberOfTotalDepartmentsReceived, const char *szJsonDepartments, char *szJsonDepartments_Out,
    int JsonDepartmentsLen_Out, uint8_t numberOfDepartmentRequested)
{
    LOCK;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    cJSON *request = cJSON_Parse(szJsonDepartments);
    int from = (int)(num(request, "fromIndex") + num(request, "startIndex"));
    cJSON_Delete(request);
    if (from < 0 || from >= DEPT_SLOTS)
        return ERR_INVALID_PARAM;
    int wanted = numberOfDepartmentRequested ? numberOfDepartmentRequested : DEPT_SLOTS;
    cJSON *root = cJSON_CreateObject(), *depts = cJSON_AddArrayToObject(root, "departments");
    int n = 0;
    for (int i = from; i < DEPT_SLOTS && n < wanted; i++, n++)
        cJSON_AddItemToArray(depts, department_json(e, i));
    *pNumberOfTotalDepartments = DEPT_SLOTS;
    *pNumberOfTotalDepartmentsReceived = (uint8_t)n;
    put(szJsonDepartments_Out, JsonDepartmentsLen_Out, root);
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_SetDepartments(uint32_t hInt, const char *szJsonDepartments, char *szJsonResponse_Out,
    int JsonResponseLen_Out, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    cJSON *root = cJSON_Parse(szJsonDepartments), *d;
    const cJSON *depts = cJSON_GetObjectItemCaseSensitive(root, "departments");
    int valid = cJSON_IsArray(depts);
    cJSON_ArrayForEach(d, depts)
    {
        int i = (int)num(d, "deptIndex"), tax = (int)num(d, "u8TaxIndex");
        valid = valid && cJSON_IsNumber(cJSON_GetObjectItemCaseSensitive(d, "deptIndex")) && i >= 0
            && i < DEPT_SLOTS && tax >= 0 && tax < TAX_SLOTS;
    }
    if (!valid)
    {
        cJSON_Delete(root);
        return ERR_INVALID_PARAM;
    }
    cJSON_ArrayForEach(d, depts)
    {
        department *dept = &e->depts[(int)num(d, "deptIndex")];
        if (*str(d, "szDeptName"))
            snprintf(dept->name, sizeof dept->name, "%s", str(d, "szDeptName"));
        dept->tax_index = (int)num(d, "u8TaxIndex");
        dept->luch_voucher = (int)num(d, "bLuchVoucher") != 0;
        dept->price = num(d, "u64Price");
        dept->limit = num(d, "u64Limit");
    }
    cJSON *response = cJSON_CreateObject();
    cJSON_AddNumberToObject(response, "numberOfDepartmentsSet", cJSON_GetArraySize(depts));
    cJSON_Delete(root);
    put(szJsonResponse_Out, JsonResponseLen_Out, response);
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_GetAllowedKDVInfo(uint32_t hInt, char *szJsonAllowedKdvInfo_Out, int JsonAllowedKdvInfoLen_Out,
    int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    cJSON *info = cJSON_CreateObject(), *rates = cJSON_AddArrayToObject(info, "kdvRates");
    for (int i = 0; i < TAX_SLOTS; i++)
        cJSON_AddItemToArray(rates, cJSON_CreateNumber(e->tax_rates[i]));
    cJSON_AddNumberToObject(info, "numberOfKdv", TAX_SLOTS);
    put(szJsonAllowedKdvInfo_Out, JsonAllowedKdvInfoLen_Out, info);
    return ERR_SUCCESS;
}

/* ---- transactions ---- */
EXPORT uint32_t FP3_Start(uint32_t hInt, uint64_t *hTrx, uint8_t IsBackground, const uint8_t *pUniqueId,
    int LengthOfUniqueId, const uint8_t *pUniqueIdSign, int LengthOfUniqueIdSign, const uint8_t *pUserData,
    int LengthOfUserData, int TimeoutInMiliseconds)
{
    LOCK;
    (void)IsBackground, (void)pUniqueIdSign, (void)LengthOfUniqueIdSign, (void)pUserData, (void)LengthOfUserData;
    (void)TimeoutInMiliseconds;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    if (!e->paired)
        return ERR_PAIRING_REQUIRED;
    if (e->trx.handle)
    {
        *hTrx = e->trx.handle;
        return ERR_APP_ALREADY_DONE;
    }
    transaction *t = &e->trx;
    t->handle = ((uint64_t)e->handle << 20) | ++e->trx_seq;
    t->ticket_type = 1;
    if (pUniqueId && LengthOfUniqueId > 0)
        memcpy(t->unique_id, pUniqueId, LengthOfUniqueId < UNIQUE_ID_LEN ? (size_t)LengthOfUniqueId : UNIQUE_ID_LEN);
    t->lines = cJSON_CreateArray();
    t->payments = cJSON_CreateArray();
    t->documents = cJSON_CreateObject();
    *hTrx = t->handle;
    return ERR_SUCCESS;
}

EXPORT uint32_t FP3_GetCurrentHandle(uint32_t hInt, uint64_t *hTrx, uint8_t *uniqueId, int maxLengthOfUniqueId,
    int timeoutInMiliseconds)
{
    LOCK;
    (void)timeoutInMiliseconds;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    if (!e->trx.handle)
        return ERR_NO_HANDLE;
    *hTrx = e->trx.handle;
    if (uniqueId && maxLengthOfUniqueId > 0)
        memcpy(uniqueId, e->trx.unique_id, maxLengthOfUniqueId < UNIQUE_ID_LEN ? (size_t)maxLengthOfUniqueId : UNIQUE_ID_LEN);
    return ERR_SUCCESS;
}

EXPORT uint32_t FP3_OptionFlags(uint32_t hInt, uint64_t hTrx, uint64_t *pFlagsActive, uint64_t FlagsToBeSet,
    uint64_t FlagsToBeClear, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc)
        return rc;
    e->trx.options = (e->trx.options | FlagsToBeSet) & ~FlagsToBeClear;
    *pFlagsActive = e->trx.options;
    return ERR_SUCCESS;
}

EXPORT uint32_t FP3_TicketHeader(uint32_t hInt, uint64_t hTrx, int ticketType, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc)
        return rc;
    if (e->trx.header_done)
        return ERR_ALREADY_DONE;
    if (ticketType <= 0)
        return ERR_INVALID_PARAM;
    if (paper_out())
        return ERR_PAPER_OUT;
    e->trx.ticket_type = ticketType;
    e->trx.header_done = 1;
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_GetTicket(uint32_t hInt, uint64_t hTrx, char *szJsonTicket_Out, int JsonTicketLen_Out,
    int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc)
        return rc;
    put(szJsonTicket_Out, JsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_ItemSale(uint32_t hInt, uint64_t hTrx, const char *szJsonItem, char *szJsonItem_Out,
    int JsonItemLen_Out, char *szJsonTicket_Out, int JsonTicketLen_Out, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc || (rc = editable(&e->trx)))
        return rc;
    if (cJSON_GetArraySize(e->trx.payments) > 0)
        return ERR_INVALID_SEQUENCE;
    cJSON *item = cJSON_Parse(szJsonItem);
    int dept = (int)num(item, "deptIndex");
    double price = num(item, "price"), count = num(item, "count");
    const cJSON *promotion = cJSON_GetObjectItemCaseSensitive(item, "promotion");
    double discount = num(item, "discount") + (num(promotion, "promotionType") != 0 ? num(promotion, "promotionAmount") : 0);
    if (!cJSON_IsObject(item) || dept < 0 || dept >= DEPT_SLOTS || price <= 0 || count <= 0
        || discount >= (price * count + 500) / 1000)
    {
        cJSON_Delete(item);
        return ERR_INVALID_PARAM;
    }
    rc = add_line(e, "sale", dept, str(item, "name"), price, count, e->tax_rates[e->depts[dept].tax_index]);
    if (!rc)
    {
        cJSON *line = cJSON_GetArrayItem(e->trx.lines, cJSON_GetArraySize(e->trx.lines) - 1);
        cJSON_SetNumberValue(cJSON_GetObjectItemCaseSensitive(line, "discount"), discount);
        cJSON_AddNumberToObject(item, "amount", line_amount(line));
        put(szJsonItem_Out, JsonItemLen_Out, item);
        put(szJsonTicket_Out, JsonTicketLen_Out, ticket_json(e));
    }
    else
        cJSON_Delete(item);
    return rc;
}

EXPORT uint32_t Json_FP3_Minus(uint32_t hInt, uint64_t hTrx, uint32_t Amount, const char *szText,
    char *szJsonTicket_Out, int JsonTicketLen_Out, uint16_t IndexOfItem, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc || (rc = editable(&e->trx)))
        return rc;
    if (cJSON_GetArraySize(e->trx.payments) > 0)
        return ERR_INVALID_SEQUENCE;
    cJSON *line = cJSON_GetArrayItem(e->trx.lines, IndexOfItem);
    if (!line || Amount == 0 || (long)Amount >= line_amount(line))
        return ERR_INVALID_PARAM;
    cJSON_SetNumberValue(cJSON_GetObjectItemCaseSensitive(line, "discount"), num(line, "discount") + Amount);
    cJSON_DeleteItemFromObjectCaseSensitive(line, "discountText");
    cJSON_AddStringToObject(line, "discountText", szText ? szText : "");
    put(szJsonTicket_Out, JsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_VoidItem(uint32_t hInt, uint64_t hTrx, uint16_t Index, uint64_t ItemCount,
    uint8_t ItemCountPrecision, char *szJsonTicket_Out, int JsonTicketLen_Out, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc || (rc = editable(&e->trx)))
        return rc;
    if (cJSON_GetArraySize(e->trx.payments) > 0)
        return ERR_INVALID_SEQUENCE;
    cJSON *line = cJSON_GetArrayItem(e->trx.lines, Index);
    if (!line || cJSON_IsTrue(cJSON_GetObjectItemCaseSensitive(line, "voided")))
        return ERR_INVALID_PARAM;
    /* the count in thousandths; 0 voids the whole line */
    double count = (double)ItemCount * 1000;
    for (int i = 0; i < ItemCountPrecision; i++)
        count /= 10;
    double left = num(line, "count") - count;
    if (ItemCount == 0 || left <= 0)
    {
        if (left < 0)
            return ERR_INVALID_PARAM;
        cJSON_ReplaceItemInObjectCaseSensitive(line, "voided", cJSON_CreateTrue());
    }
    else
        cJSON_SetNumberValue(cJSON_GetObjectItemCaseSensitive(line, "count"), left);
    put(szJsonTicket_Out, JsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_Payment(uint32_t hInt, uint64_t hTrx, const char *stPaymentRequest, char *Out_stPaymentRequest,
    int Out_stPaymentRequestLen, char *szJsonTicket_Out, int JsonTicketLen_Out, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc || (rc = editable(&e->trx)))
        return rc;
    long total = ticket_total(&e->trx, NULL), due = total - ticket_paid(&e->trx);
    if (total <= 0 || due <= 0)
        return ERR_INVALID_SEQUENCE;
    cJSON *request = cJSON_Parse(stPaymentRequest);
    uint64_t type = (uint64_t)num(request, "paymentType");
    long amount = (long)num(request, "amount");
    /* one payment type bit; only cash (TL or currency) may exceed what is due and give change */
    if (!cJSON_IsObject(request) || type == 0 || (type & (type - 1)) != 0 || amount <= 0 || (type > 2 && amount > due))
    {
        cJSON_Delete(request);
        return ERR_INVALID_PARAM;
    }
    cJSON *payment = cJSON_CreateObject();
    cJSON_AddNumberToObject(payment, "typeOfPayment", (double)type);
    cJSON_AddNumberToObject(payment, "subtypeOfPayment", num(request, "subtype"));
    cJSON_AddNumberToObject(payment, "payAmount", amount);
    cJSON_AddNumberToObject(payment, "payAmountCurrencyCode", num(request, "currency"));
    cJSON_AddNumberToObject(payment, "bankBkmId", num(request, "bankID"));
    cJSON_AddNumberToObject(payment, "numberOfInstallments", num(request, "installments"));
    cJSON_AddStringToObject(payment, "paymentDescription", str(request, "paymentDescription"));
    cJSON_AddNumberToObject(payment, "change", amount > due ? amount - due : 0);
    cJSON_Delete(request);
    cJSON_AddItemToArray(e->trx.payments, cJSON_Duplicate(payment, 1));
    put(Out_stPaymentRequest, Out_stPaymentRequestLen, payment);
    put(szJsonTicket_Out, JsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_VoidPayment(uint32_t hInt, uint64_t hTrx, uint16_t Index, char *szJsonTicket_Out,
    int szJsonTicketLen_Out, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc)
        return rc;
    if (e->trx.flags & FLG_BEFORE_MF_PRINTED)
        return ERR_PAYMENT_CANT_VOID;
    if (Index >= cJSON_GetArraySize(e->trx.payments))
        return ERR_INVALID_PARAM;
    cJSON_DeleteItemFromArray(e->trx.payments, Index);
    e->trx.totals_done = 0;
    put(szJsonTicket_Out, szJsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_VoidAll(uint32_t hInt, uint64_t hTrx, char *szJsonTicket_Out, int JsonTicketLen_Out,
    int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc)
        return rc;
    if (e->trx.voided)
        return ERR_ALREADY_DONE;
    if (cJSON_GetArraySize(e->trx.payments) > 0)
        return ERR_PAYMENT_FOUND;
    if (e->trx.mf_done)
        return ERR_INVALID_SEQUENCE;
    e->trx.voided = 1;
    put(szJsonTicket_Out, JsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}

/* The print steps: totals and payments (once paid), the part before the fiscal mark, the fiscal mark. */
static uint32_t print_step(uint32_t hInt, uint64_t hTrx, int step)
{
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc)
        return rc;
    transaction *t = &e->trx;
    int *done = step == 0 ? &t->totals_done : step == 1 ? (int *)NULL : &t->mf_done;
    if (step == 1 ? (t->flags & FLG_BEFORE_MF_PRINTED) != 0 : *done)
        return ERR_ALREADY_DONE;
    long total = ticket_total(t, NULL);
    int ready = step == 0 ? !t->voided && total > 0 && ticket_paid(t) >= total
              : step == 1 ? t->totals_done : (t->flags & FLG_BEFORE_MF_PRINTED) != 0;
    if (!ready)
        return ERR_INVALID_SEQUENCE;
    if (paper_out())
        return ERR_PAPER_OUT;
    if (step == 1)
        t->flags |= FLG_BEFORE_MF_PRINTED;
    else
        *done = 1;
    return ERR_SUCCESS;
}

EXPORT uint32_t FP3_PrintTotalsAndPayments(uint32_t hInt, uint64_t hTrx, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    return print_step(hInt, hTrx, 0);
}

EXPORT uint32_t FP3_PrintBeforeMF(uint32_t hInt, uint64_t hTrx, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    return print_step(hInt, hTrx, 1);
}

EXPORT uint32_t FP3_PrintMF(uint32_t hInt, uint64_t hTrx, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    return print_step(hInt, hTrx, 2);
}

/* Closes a printed or voided ticket; it gets the next receipt number and becomes the last transaction. */
EXPORT uint32_t Json_FP3_Close(uint32_t hInt, uint64_t hTrx, char *szJsonClose_Out, int szJsonCloseLen_Out,
    int timeoutInMiliseconds)
{
    LOCK;
    (void)timeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc)
        return rc;
    if (!e->trx.mf_done && !e->trx.voided)
        return ERR_INVALID_SEQUENCE;
    cJSON *last = ticket_json(e);
    char date[16], clock[16];
    time_t now = time(NULL);
    struct tm tm;
    localtime_r(&now, &tm);
    strftime(date, sizeof date, "%Y%m%d", &tm);
    strftime(clock, sizeof clock, "%H%M%S", &tm);
    e->receipt_no++;
    cJSON_AddStringToObject(last, "status", e->trx.voided ? "voided" : "completed");
    cJSON_AddStringToObject(last, "date", date);
    cJSON_AddStringToObject(last, "time", clock);
    cJSON_Delete(e->last_trans);
    e->last_trans = last;
    end_transaction(&e->trx);
    cJSON *closed = cJSON_CreateObject();
    cJSON_AddNumberToObject(closed, "FNo", e->receipt_no);
    cJSON_AddNumberToObject(closed, "ZNo", e->z_no);
    put(szJsonClose_Out, szJsonCloseLen_Out, closed);
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_GetLastTransInfo(uint32_t hInt, char *szJsonstLastTransInfo_Out, int JsonstLastTransInfoLen_Out,
    int timeoutInMiliseconds)
{
    LOCK;
    (void)timeoutInMiliseconds;
    ecr *e = find(hInt);
    if (!e)
        return ERR_UNKNOWN_INTERFACE;
    if (!e->last_trans)
        return ERR_NO_RECORD;
    put(szJsonstLastTransInfo_Out, JsonstLastTransInfoLen_Out, cJSON_Duplicate(e->last_trans, 1));
    return ERR_SUCCESS;
}

/* ---- documents ---- */
EXPORT uint32_t Json_FP3_SetInvoice(uint32_t hInt, uint64_t hTrx, const char *szJsonInvoiceInfo,
    char *szJsonInvoiceInfo_Out, int szJsonInvoiceInfoLen_Out, char *szJsonTicket_Out, int szJsonTicketLen_Out,
    int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc || (rc = editable(&e->trx)))
        return rc;
    cJSON *invoice = cJSON_Parse(szJsonInvoiceInfo);
    if (!cJSON_IsObject(invoice) || !*str(invoice, "invoiceNo")
        || !(all_digits(str(invoice, "tckNo"), 11) || all_digits(str(invoice, "vkNo"), 10)))
    {
        cJSON_Delete(invoice);
        return ERR_INVALID_PARAM;
    }
    put(szJsonInvoiceInfo_Out, szJsonInvoiceInfoLen_Out, cJSON_Duplicate(invoice, 1));
    set_document(&e->trx, "invoice", invoice);
    put(szJsonTicket_Out, szJsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_SetOnlineInvoice(uint32_t hInt, uint64_t hTrx, const char *szJsonOnlineInvoiceInfo,
    char *szJsonTicket_Out, int JsonTicketLen_Out, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc || (rc = editable(&e->trx)))
        return rc;
    cJSON *invoice = cJSON_Parse(szJsonOnlineInvoiceInfo);
    const char *vkn = str(invoice, "vkn");
    if (!cJSON_IsObject(invoice) || !*str(invoice, "customerName") || !(all_digits(vkn, 10) || all_digits(vkn, 11)))
    {
        cJSON_Delete(invoice);
        return ERR_INVALID_PARAM;
    }
    set_document(&e->trx, "onlineInvoice", invoice);
    put(szJsonTicket_Out, JsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_SetTaxFree(uint32_t hInt, uint64_t hTrx, uint32_t Flag, const char *szName,
    const char *szSurname, const char *szIdentificationNo, const char *szCity, const char *szCountry,
    char *szJsonTicket_Out, int szJsonTicketLen_Out, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc || (rc = editable(&e->trx)))
        return rc;
    if (!*szName || !*szSurname || !*szIdentificationNo || !*szCountry)
        return ERR_INVALID_PARAM;
    cJSON *taxFree = cJSON_CreateObject();
    cJSON_AddNumberToObject(taxFree, "flag", Flag);
    cJSON_AddStringToObject(taxFree, "name", szName);
    cJSON_AddStringToObject(taxFree, "surname", szSurname);
    cJSON_AddStringToObject(taxFree, "identificationNo", szIdentificationNo);
    cJSON_AddStringToObject(taxFree, "city", szCity);
    cJSON_AddStringToObject(taxFree, "country", szCountry);
    set_document(&e->trx, "taxFree", taxFree);
    put(szJsonTicket_Out, szJsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}

/* An expense slip: its amount (VAT added unless included) is a line of the ticket. */
EXPORT uint32_t Json_FP3_SendGiderPusulasi(uint32_t hInt, uint64_t hTrx, const char *szJsonGiderPusulasi,
    char *szJsonTicket_Out, int szJsonTicketLen_Out, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc || (rc = editable(&e->trx)))
        return rc;
    cJSON *slip = cJSON_Parse(szJsonGiderPusulasi);
    double amount = num(slip, "amount"), vat = num(slip, "kDVPercent"), count = num(slip, "Adet");
    if (!cJSON_IsObject(slip) || amount <= 0 || vat < 0 || vat > 100 || count <= 0)
    {
        cJSON_Delete(slip);
        return ERR_INVALID_PARAM;
    }
    if (num(slip, "KDVDahil") == 0)
        amount += amount * vat / 100;
    rc = add_line(e, "giderPusulasi", 0, str(slip, "Nevi"), amount / count, count * 1000, (int)(vat * 100));
    if (rc)
    {
        cJSON_Delete(slip);
        return rc;
    }
    set_document(&e->trx, "giderPusulasi", slip);
    put(szJsonTicket_Out, szJsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_CustomerAvans(uint32_t hInt, uint64_t hTrx, uint32_t Amount, char *szJsonTicket_Out,
    int szJsonTicketLen_Out, const char *szCustomerName, const char *szTckn, const char *szVkn,
    int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc || (rc = editable(&e->trx)))
        return rc;
    if (Amount == 0 || !*szCustomerName || !(all_digits(szTckn, 11) || all_digits(szVkn, 10)))
        return ERR_INVALID_PARAM;
    if ((rc = add_line(e, "avans", 0, szCustomerName, Amount, 1000, 0)))
        return rc;
    cJSON *avans = cJSON_CreateObject();
    cJSON_AddStringToObject(avans, "customerName", szCustomerName);
    cJSON_AddStringToObject(avans, "tckn", szTckn);
    cJSON_AddStringToObject(avans, "vkn", szVkn);
    cJSON_AddNumberToObject(avans, "amount", Amount);
    set_document(&e->trx, "customerAvans", avans);
    put(szJsonTicket_Out, szJsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}

EXPORT uint32_t Json_FP3_Matrahsiz(uint32_t hInt, uint64_t hTrx, const char *szTck, uint16_t SubtypeOfTaxException,
    int MatrahsizAmount, char *szJsonTicket_Out, int JsonTicketLen_Out, int TimeoutInMiliseconds)
{
    LOCK;
    (void)TimeoutInMiliseconds;
    ecr *e;
    uint32_t rc = open_trx(hInt, hTrx, &e);
    if (rc || (rc = editable(&e->trx)))
        return rc;
    if (MatrahsizAmount <= 0 || SubtypeOfTaxException == 0 || (*szTck && !all_digits(szTck, 11)))
        return ERR_INVALID_PARAM;
    if ((rc = add_line(e, "matrahsiz", 0, "MATRAHSIZ", MatrahsizAmount, 1000, 0)))
        return rc;
    cJSON *line = cJSON_GetArrayItem(e->trx.lines, cJSON_GetArraySize(e->trx.lines) - 1);
    cJSON_AddNumberToObject(line, "subtypeOfTaxException", SubtypeOfTaxException);
    cJSON_AddStringToObject(line, "tck", szTck);
    put(szJsonTicket_Out, JsonTicketLen_Out, ticket_json(e));
    return ERR_SUCCESS;
}
