/*
 * Stand-in for the reader and its native library UgiInternal.dll: a plain simulated reader, not
 * the real library. It answers every entry point of src/UgiInternal.cs that the SDK calls, with
 * the signatures of those DllImports (a C# bool is a 4-byte int here, returned strings are
 * malloc'd for the marshaller to free). Its identity numbers are its own constants. The tags in
 * range are the EPCs, in hex and comma-separated, of the environment variable UGI_TAGS.
 * Built by the test project: gcc -shared -fPIC -pthread -o libUgiInternal.so UgiInternal.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>
#include <unistd.h>

typedef void (*PrintfCallback)(const char *s);
typedef void (*ConnectionStateCallback)(int32_t connectionState);
typedef void (*ConnectionConfigurationProgressCallback)(int32_t isPluggedIn, int32_t *connectionInfo, int32_t configNum, int32_t progressForConfig, int32_t totalForConfig);
typedef void (*ConnectionConfiguredCallback)(int32_t success, int32_t *connectionInfo, int32_t elapsedSeconds);
typedef void (*EnableDisableIdleTimeoutCallback)(int32_t disable);
typedef int32_t (*FirmwareUpdateProgressCallback)(int32_t amountDone, int32_t amountTotal, int32_t loaderLoaded);
typedef void (*FirmwareUpdateCompletedCallback)(int32_t result, int32_t seconds);
typedef void (*InventoryStateCallback)(int32_t starting, int32_t completedResult, int64_t inventoryData);
typedef void (*InventoryTagChangedCallback)(int32_t firstRead, int32_t visibilityChanged, int32_t numReads, uint8_t *epc, int32_t epcLength, uint8_t *tid, int32_t tidLength, uint8_t *user, int32_t userLength, uint8_t *reserved, int32_t reservedLength, int64_t firstReadTimeTicks, int32_t totalReads, int64_t mostRecentReadTicks, double mostRecentRssiI, double mostRecentRssiQ, int32_t isVisible, int32_t *readHistory, int32_t readHistoryLength, int32_t numDetailed, int64_t *detailedTimestamp, int32_t *detailedFrequency, double *detailedRssiI, double *detailedRssiQ, int32_t *detailedReadData1, int32_t *detailedReadData2, int64_t inventoryToken);
typedef void (*InventoryHistoryCallback)(int32_t numCurrentlyVisibleTags, int64_t inventoryToken);
typedef void (*InventoryProgramTagCallback)(uint8_t *oldEpc, int32_t oldEpcLength, uint8_t *newEpc, int32_t newEpcLength, int32_t result);
typedef void (*InventoryWriteTagCallback)(uint8_t *epc, int32_t epcLength, int32_t result);
typedef void (*InventoryReadTagCallback)(uint8_t *epc, int32_t epcLength, uint8_t *data, int32_t dataLength, int32_t result);
typedef void (*InventoryCustomCommandToTagCallback)(uint8_t *epc, int32_t epcLength, int32_t headerBit, uint8_t *response, int32_t responseLength, int32_t result);
typedef void (*InventoryChangePowerCallback)(int32_t result);
typedef void (*InventoryReleaseStateCallback)(int64_t cb, int32_t numInventoryRounds, int64_t inventoryToken);

enum { NOT_CONNECTED = 0, CONNECTING = 1, CONNECTED = 3 };
enum { INVALID = 0, INCOMPATIBLE = 1, DOWNGRADE = 2, SAME_VERSION = 3, UPGRADE = 4 };
enum { TAG_OK = 0, TAG_MEMORY_OVERRUN = 3, TAG_NOT_FOUND = 4, TAG_GENERAL_ERROR = 5 };

#define HARDWARE_TYPE_NAME "StandIn"
#define HARDWARE_REVISION 3
#define SERIAL_NUMBER 4242
#define INTERNAL_ID 0x5354414E44LL
#define REQUIRED_PROTOCOL 20
#define SUPPORTED_PROTOCOL 24
#define READER_PROTOCOL 22
#define MAX_SENSITIVITY (-60)
#define BANK_SIZE 64
#define MAX_TAGS 64
#define MAX_HISTORY 64

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
/* guards the tags' memory, which tag access changes while the inventory thread reports them */
static pthread_mutex_t tagsLock = PTHREAD_MUTEX_INITIALIZER;

static ConnectionStateCallback connectionStateCallback;
static volatile int32_t connectionState = NOT_CONNECTED;
static int32_t samplesPerSecond = 44100, openSamplesPerBit, openSampleRate;

static int32_t firmware[3] = { 2, 4, 0 };
static int32_t userHasSetRegion = 0, regionIndex = 0;
static double maxPower = 30.0;
static volatile int32_t firmwareUpdateInProgress = 0;

static char *copyString(const char *s)
{
    char *r = malloc(strlen(s) + 1);
    strcpy(r, s);
    return r;
}

static int64_t nowTicks(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return 621355968000000000LL + (int64_t)ts.tv_sec * 10000000LL + ts.tv_nsec / 100;
}

static void sleepMs(int ms)
{
    usleep((useconds_t)ms * 1000);
}

static void startThread(void *(*fn)(void *), void *arg)
{
    pthread_t t;
    pthread_create(&t, NULL, fn, arg);
    pthread_detach(t);
}

static void setConnectionState(int32_t state)
{
    connectionState = state;
    if (connectionStateCallback) connectionStateCallback(state);
}

/* ---- start and connection ---- */

void Init(PrintfCallback p, EnableDisableIdleTimeoutCallback e)
{
    (void)p;
    (void)e;
}

int32_t _IsAnythingPluggedIntoAudioJack(void) { return 1; }

int32_t _ByteProtocolInit(ConnectionStateCallback callback, int32_t useHeadphoneAudioDevice)
{
    (void)useHeadphoneAudioDevice;
    connectionStateCallback = callback;
    connectionState = NOT_CONNECTED;
    return samplesPerSecond;
}

int32_t _ByteProtocolGetConnectionState(void) { return connectionState; }

void _ByteProtocolGetConfigurationParams(int32_t *params)
{
    params[0] = openSamplesPerBit;
    params[1] = openSampleRate;
}

void _ByteProtocolSetDebug(int32_t b) { (void)b; }
void _ByteProtocolSetErrorDebug(int32_t b) { (void)b; }
void _ByteProtocolSetStateDebug(int32_t b) { (void)b; }
void _PacketProtocolSetDebug(int32_t b) { (void)b; }
void _CommandSetDebug(int32_t b) { (void)b; }
void _InventorySetDebug(int32_t b) { (void)b; }
void _FirmwareSetDebug(int32_t b) { (void)b; }

static ConnectionConfiguredCallback configuredCallback;

static void *openConnectionThread(void *arg)
{
    int32_t info[6] = { openSamplesPerBit, openSampleRate, 0, 0, 0, 0 };
    (void)arg;
    sleepMs(50);
    /* a close meanwhile leaves it closed */
    if (!__sync_bool_compare_and_swap(&connectionState, CONNECTING, CONNECTED)) return NULL;
    if (connectionStateCallback) connectionStateCallback(CONNECTED);
    if (configuredCallback) configuredCallback(1, info, 0);
    return NULL;
}

void _CommandOpenConnection(int32_t resuming, int32_t samplesPerBit, int32_t sampleRate, int32_t sampleAveragingPeriod1, int32_t sampleAveragingPeriod2, int32_t debugType, int32_t debugSampleCount, int32_t doAutomaticConfiguration, ConnectionConfigurationProgressCallback progressCallback, ConnectionConfiguredCallback configured)
{
    (void)resuming; (void)sampleAveragingPeriod1; (void)sampleAveragingPeriod2; (void)debugType;
    (void)debugSampleCount; (void)doAutomaticConfiguration; (void)progressCallback;
    openSamplesPerBit = samplesPerBit;
    openSampleRate = sampleRate;
    configuredCallback = configured;
    setConnectionState(CONNECTING);
    startThread(openConnectionThread, NULL);
}

static int stopInventory(void);

void _CommandCloseConnection(int32_t pausing)
{
    (void)pausing;
    stopInventory();
    setConnectionState(NOT_CONNECTED);
}

int32_t _CommandGetEnforceRegionSetting(void) { return 1; }

/* ---- reader facts ---- */

int32_t _RequiredProtocolVersion(void) { return REQUIRED_PROTOCOL; }
int32_t _SupportedProtocolVersion(void) { return SUPPORTED_PROTOCOL; }
int32_t _ReaderProtocolVersion(void) { return READER_PROTOCOL; }
char *_DeviceGetHardwareTypeName(void) { return copyString(HARDWARE_TYPE_NAME); }
int32_t _ReaderHardwareRevision(void) { return HARDWARE_REVISION; }
int32_t _FirmwareVersionMajor(void) { return firmware[0]; }
int32_t _FirmwareVersionMinor(void) { return firmware[1]; }
int32_t _FirmwareVersionBuild(void) { return firmware[2]; }
int32_t _ReaderSerialNumber(void) { return SERIAL_NUMBER; }
int64_t _ReaderInternalId(void) { return INTERNAL_ID; }
int32_t _RegionIndex(void) { return regionIndex; }
double _MaxPower(void) { return maxPower; }
int32_t _MaxSensitivity(void) { return MAX_SENSITIVITY; }
int32_t _SoftwareIsReader(void) { return 1; }
int32_t _UserMustSetRegion(void) { return !userHasSetRegion; }
int32_t _UserCanSetRegion(void) { return 1; }
int32_t _DeviceInitializedSuccessfully(void) { return 1; }
char *_SdkVersionDateTimeString(void) { return copyString(__DATE__ " " __TIME__); }

char *_RegionName(void)
{
    char s[32];
    if (!userHasSetRegion) return copyString("Not set");
    snprintf(s, sizeof s, "Region %d", regionIndex);
    return copyString(s);
}

int32_t _GetBatteryInfo(double *result)
{
    /* can scan, external power, charging, minutes remaining, percent remaining, voltage */
    double values[6] = { 1, 0, 0, 240, 80, 3.9 };
    memcpy(result, values, sizeof values);
    return 1;
}

/* ---- region ---- */

int32_t _ValidateRegionEntry(int32_t *values, const char *regionName)
{
    int i;
    (void)regionName;
    if (values[10] < 1 || values[10] > 60) return 0;
    for (i = 0; i < values[10]; i++)
        if (values[11 + i] <= 0) return 0;
    return 1;
}

int32_t _SetRegion(int32_t *values)
{
    if (!_ValidateRegionEntry(values, NULL)) return 0;
    regionIndex = values[0];
    maxPower = values[9];
    userHasSetRegion = 1;
    return 1;
}

int32_t _CommandProvisionSetUserHasSetRegion(int32_t newState)
{
    userHasSetRegion = newState;
    return 1;
}

/* ---- inventory presets: slot layout of UgiRfidConfiguration.FromInternal ---- */

void _RfidConfigurationGetInventoryDefaults(double *c, int32_t type)
{
    /* power, sensitivity, session, sound, report RSSI, report subsequent finds, per type 1..5 */
    static const double presets[5][6] = {
        { 30, -60, 0, 1, 1, 1 },  /* 1 LocateDistance */
        { 20, -45, 1, 2, 0, 0 },  /* 2 InventoryShortRange */
        { 30, -60, 1, 2, 0, 0 },  /* 3 InventoryDistance */
        { 20, -45, 0, 1, 1, 1 },  /* 4 LocateShortRange */
        { 10, -30, 0, 1, 1, 1 },  /* 5 LocateVeryShortRange */
    };
    const double *p = presets[(type >= 1 && type <= 5 ? type : 1) - 1];
    memset(c, 0, 68 * sizeof(double));
    c[0] = c[1] = c[2] = p[0];              /* initial, min, max power */
    c[3] = 4; c[4] = 0; c[5] = 15;          /* Q values */
    c[6] = p[2];                            /* session */
    c[7] = 4;                               /* rounds with no finds to toggle A/B */
    c[8] = p[1];                            /* sensitivity */
    c[9] = p[0];                            /* write power */
    c[10] = p[1];                           /* write sensitivity */
    c[13] = 0;                              /* max rounds per second */
    c[15] = 12;                             /* max TID bytes */
    c[17] = 16;                             /* max user bytes */
    c[18] = c[19] = 8;                      /* min, max reserved bytes */
    c[20] = 1;                              /* continual */
    c[21] = p[4];                           /* report RSSI */
    c[23] = p[5];                           /* report subsequent finds */
    c[24] = p[3];                           /* sound type */
    c[25] = 0.5;                            /* volume */
    c[26] = 500;                            /* history interval ms */
    c[27] = 20;                             /* history depth */
}

/* ---- tags in range ---- */

typedef struct {
    uint8_t epc[BANK_SIZE]; int32_t epcLength;
    uint8_t tid[BANK_SIZE], user[BANK_SIZE], reserved[BANK_SIZE];
} Tag;

static Tag tags[MAX_TAGS];
static int numTags = -1;

static int hexValue(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* reads UGI_TAGS once: the tags keep what is written to them for the life of the process */
static void loadTags(void)
{
    const char *s = getenv("UGI_TAGS");
    if (numTags >= 0) return;
    numTags = 0;
    while (s && *s && numTags < MAX_TAGS) {
        Tag *t = &tags[numTags];
        memset(t, 0, sizeof *t);
        while (*s && *s != ',' && t->epcLength < BANK_SIZE) {
            int a = hexValue(s[0]), b = s[1] ? hexValue(s[1]) : -1;
            if (a < 0 || b < 0) break;
            t->epc[t->epcLength++] = (uint8_t)(a << 4 | b);
            s += 2;
        }
        if (t->epcLength > 0) numTags++;
        while (*s && *s != ',') s++;
        if (*s == ',') s++;
    }
}

static Tag *findTag(const uint8_t *epc, int32_t length)
{
    int i;
    loadTags();
    for (i = 0; i < numTags; i++)
        if (tags[i].epcLength == length && memcmp(tags[i].epc, epc, (size_t)length) == 0) return &tags[i];
    return NULL;
}

static int32_t bankSize(int32_t n)
{
    return n < 0 ? 0 : n > BANK_SIZE ? BANK_SIZE : n;
}

/* ---- inventory ---- */

static struct {
    int64_t token;
    volatile int running, paused, stopRequested;
    int32_t rounds;
    double config[68];
    uint8_t *epcs; int32_t *epcLengths; int32_t numEpcs; int ignore;
    InventoryStateCallback stateCallback;
    InventoryTagChangedCallback tagChangedCallback;
    InventoryHistoryCallback historyCallback;
    InventoryReleaseStateCallback releaseStateCallback;
    pthread_t thread;
} inventory;

static int64_t nextToken = 1;

static int inEpcList(const Tag *t)
{
    int i, offset = 0;
    for (i = 0; i < inventory.numEpcs; i++) {
        if (inventory.epcLengths[i] == t->epcLength && memcmp(inventory.epcs + offset, t->epc, (size_t)t->epcLength) == 0) return 1;
        offset += inventory.epcLengths[i];
    }
    return 0;
}

/* the reader selects the tags of the EPC list, or those not in it when it is an ignore list */
static int selected(const Tag *t)
{
    return inventory.numEpcs == 0 || inEpcList(t) != inventory.ignore;
}

/* reports tag i as found; a first read or, once seen, a subsequent find */
static void reportTag(int i, int firstRead, int64_t firstReadTicks, int32_t totalReads, int32_t *history, int32_t historyLength)
{
    Tag t;
    int64_t now = nowTicks();
    pthread_mutex_lock(&tagsLock);
    t = tags[i];
    pthread_mutex_unlock(&tagsLock);
    if (!selected(&t)) return;
    inventory.tagChangedCallback(firstRead, firstRead, 1, t.epc, t.epcLength,
        t.tid, bankSize((int32_t)inventory.config[15]), t.user, bankSize((int32_t)inventory.config[17]),
        t.reserved, bankSize((int32_t)inventory.config[19]), firstReadTicks, totalReads, now, -42.0, -44.0, 1,
        history, historyLength, 0, NULL, NULL, NULL, NULL, NULL, NULL, inventory.token);
}

static void *inventoryThread(void *arg)
{
    int64_t token = inventory.token;
    int32_t history[MAX_HISTORY] = { 1 };
    int32_t historyLength = bankSize((int32_t)inventory.config[27]);
    int32_t totalReads[MAX_TAGS] = { 0 };
    int64_t firstReadTicks[MAX_TAGS] = { 0 };
    int i, elapsed = 0, visible = 0;
    (void)arg;
    inventory.stateCallback(1, 0, token);
    for (i = 0; i < numTags && !inventory.stopRequested; i++) {
        if (!selected(&tags[i])) continue;
        visible++;
        totalReads[i] = 1;
        firstReadTicks[i] = nowTicks();
        reportTag(i, 1, firstReadTicks[i], 1, history, historyLength);
    }
    while (!inventory.stopRequested) {
        int interval = inventory.config[26] > 0 ? (int)inventory.config[26] : 100;
        sleepMs(10);
        if (inventory.paused) continue;
        elapsed += 10;
        if (elapsed >= interval) {
            elapsed = 0;
            inventory.rounds++;
            for (i = 0; i < numTags && inventory.config[23] != 0 && !inventory.stopRequested; i++)
                if (totalReads[i] > 0) reportTag(i, 0, firstReadTicks[i], ++totalReads[i], history, historyLength);
            if (inventory.config[26] > 0) inventory.historyCallback(visible, token);
        }
    }
    inventory.stateCallback(0, 0, token);
    inventory.releaseStateCallback(token, inventory.rounds, token);
    return NULL;
}

int64_t _InventoryStart(uint8_t *epcs, int32_t *epcLengths, int32_t numEpcs, int32_t epcsAreIgnoreList, double *config, InventoryStateCallback stateCallback, InventoryTagChangedCallback tagChangedCallback, InventoryHistoryCallback historyCallback, InventoryReleaseStateCallback releaseStateCallback)
{
    int i, total = 0;
    pthread_mutex_lock(&lock);
    if (inventory.running) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    free(inventory.epcs);
    free(inventory.epcLengths);
    for (i = 0; i < numEpcs; i++) total += epcLengths[i];
    inventory.epcs = malloc((size_t)total + 1);
    inventory.epcLengths = malloc(sizeof(int32_t) * ((size_t)numEpcs + 1));
    if (total > 0) memcpy(inventory.epcs, epcs, (size_t)total);
    if (numEpcs > 0) memcpy(inventory.epcLengths, epcLengths, sizeof(int32_t) * (size_t)numEpcs);
    inventory.numEpcs = numEpcs;
    inventory.ignore = epcsAreIgnoreList != 0;
    memcpy(inventory.config, config, sizeof inventory.config);
    inventory.stateCallback = stateCallback;
    inventory.tagChangedCallback = tagChangedCallback;
    inventory.historyCallback = historyCallback;
    inventory.releaseStateCallback = releaseStateCallback;
    inventory.token = nextToken++;
    inventory.rounds = 0;
    inventory.paused = 0;
    inventory.stopRequested = 0;
    inventory.running = 1;
    loadTags();
    pthread_create(&inventory.thread, NULL, inventoryThread, NULL);
    pthread_mutex_unlock(&lock);
    return inventory.token;
}

static int stopInventory(void)
{
    pthread_mutex_lock(&lock);
    if (!inventory.running) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    inventory.stopRequested = 1;
    pthread_join(inventory.thread, NULL);
    inventory.running = 0;
    inventory.paused = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

int32_t _InventoryStop(int64_t inventoryToken)
{
    (void)inventoryToken;
    return stopInventory();
}

void _InventoryReleaseStateCallbackCallback(int64_t cb, int64_t inventoryToken)
{
    (void)cb; (void)inventoryToken;
}

void _PauseInventory(int64_t inventoryToken)
{
    if (inventory.running && inventoryToken == inventory.token) inventory.paused = 1;
}

void _ResumeInventory(double *config, int64_t inventoryToken)
{
    if (!inventory.running || inventoryToken != inventory.token) return;
    if (config) memcpy(inventory.config, config, sizeof inventory.config);
    inventory.paused = 0;
}

int32_t _InventoryIsStoppedTemporarily(int64_t inventoryData)
{
    return inventory.running && inventory.paused && inventoryData == inventory.token;
}

int32_t _InventoryGetIsRunning(void) { return inventory.running && !inventory.paused; }

int32_t _InventoryGetNumberOfInventoryCycles(int64_t inventoryToken)
{
    return inventoryToken != 0 && inventoryToken == inventory.token ? inventory.rounds : 0;
}

/* ---- tag access: answered through the callback on a thread of the stand-in ---- */

enum { OP_PROGRAM, OP_WRITE, OP_LOCK, OP_READ, OP_CUSTOM, OP_POWER };

typedef struct {
    int kind;
    uint8_t epc[BANK_SIZE]; int32_t epcLength;
    uint8_t data[BANK_SIZE]; int32_t dataLength;
    uint8_t previous[BANK_SIZE]; int hasPrevious;
    int32_t bank, offset, minBytes, maxBytes;
    void *callback;
} TagOp;

static uint8_t *bankOf(Tag *t, int32_t bank, int32_t *size)
{
    switch (bank) {
    case 0: *size = BANK_SIZE; return t->reserved;
    case 1: *size = t->epcLength; return t->epc;
    case 2: *size = BANK_SIZE; return t->tid;
    default: *size = BANK_SIZE; return t->user;
    }
}

static void *tagOpThread(void *arg)
{
    TagOp *op = arg;
    uint8_t read[BANK_SIZE];
    int32_t result = TAG_OK, size = 0, length = 0;
    uint8_t *bank = NULL;
    Tag *t;
    pthread_mutex_lock(&lock);
    pthread_mutex_lock(&tagsLock);
    t = op->kind == OP_POWER ? NULL : findTag(op->epc, op->epcLength);
    if (t && inventory.running && !selected(t)) t = NULL;
    if (op->kind != OP_POWER && !t) result = TAG_NOT_FOUND;
    if (t && (op->kind == OP_WRITE || op->kind == OP_READ)) bank = bankOf(t, op->bank, &size);
    if (t && op->kind == OP_PROGRAM) {
        memcpy(t->epc, op->data, (size_t)op->dataLength);
        t->epcLength = op->dataLength;
    } else if (bank && op->kind == OP_WRITE) {
        if (op->offset < 0 || op->offset + op->dataLength > size)
            result = TAG_MEMORY_OVERRUN;
        else if (op->hasPrevious && memcmp(bank + op->offset, op->previous, (size_t)op->dataLength) != 0)
            result = TAG_GENERAL_ERROR;
        else
            memcpy(bank + op->offset, op->data, (size_t)op->dataLength);
    } else if (bank && op->kind == OP_READ) {
        length = op->offset < 0 || op->offset > size ? 0 : size - op->offset;
        if (length > op->maxBytes) length = op->maxBytes;
        if (length < op->minBytes) result = TAG_MEMORY_OVERRUN;
        else memcpy(read, bank + op->offset, (size_t)length);
    }
    pthread_mutex_unlock(&tagsLock);
    pthread_mutex_unlock(&lock);

    switch (op->kind) {
    case OP_PROGRAM:
        ((InventoryProgramTagCallback)op->callback)(op->epc, op->epcLength, op->data, op->dataLength, result);
        break;
    case OP_WRITE:
    case OP_LOCK:
        ((InventoryWriteTagCallback)op->callback)(op->epc, op->epcLength, result);
        break;
    case OP_READ:
        ((InventoryReadTagCallback)op->callback)(op->epc, op->epcLength, read, result == TAG_OK ? length : 0, result);
        break;
    case OP_CUSTOM:
        ((InventoryCustomCommandToTagCallback)op->callback)(op->epc, op->epcLength, 0, read, 0, result);
        break;
    default:
        ((InventoryChangePowerCallback)op->callback)(result);
    }
    free(op);
    return NULL;
}

static TagOp *newTagOp(int kind, const uint8_t *epc, int32_t epcLength, void *callback)
{
    TagOp *op = calloc(1, sizeof *op);
    op->kind = kind;
    op->epcLength = bankSize(epcLength);
    if (epc) memcpy(op->epc, epc, (size_t)op->epcLength);
    op->callback = callback;
    return op;
}

static void setOpData(TagOp *op, const uint8_t *data, int32_t length)
{
    op->dataLength = bankSize(length);
    if (data) memcpy(op->data, data, (size_t)op->dataLength);
}

void _ProgramTag(uint8_t *oldEpc, int32_t oldEpcLength, uint8_t *newEpc, int32_t newEpcLength, int32_t password, InventoryProgramTagCallback callback, int64_t inventoryToken)
{
    TagOp *op = newTagOp(OP_PROGRAM, oldEpc, oldEpcLength, (void *)callback);
    (void)password; (void)inventoryToken;
    setOpData(op, newEpc, newEpcLength);
    startThread(tagOpThread, op);
}

void _WriteTag(uint8_t *epc, int32_t epcLength, int32_t memoryBank, int32_t writeOffset, uint8_t *writeData, int32_t writeDataLength, uint8_t *previousData, int32_t password, InventoryWriteTagCallback callback, int64_t inventoryToken)
{
    TagOp *op = newTagOp(OP_WRITE, epc, epcLength, (void *)callback);
    (void)password; (void)inventoryToken;
    setOpData(op, writeData, writeDataLength);
    op->bank = memoryBank;
    op->offset = writeOffset;
    op->hasPrevious = previousData != NULL;
    if (previousData) memcpy(op->previous, previousData, (size_t)op->dataLength);
    startThread(tagOpThread, op);
}

void _LockUnlockTag(uint8_t *epc, int32_t epcLength, int32_t maskAndAction, int32_t password, InventoryWriteTagCallback callback, int64_t inventoryToken)
{
    (void)maskAndAction; (void)password; (void)inventoryToken;
    startThread(tagOpThread, newTagOp(OP_LOCK, epc, epcLength, (void *)callback));
}

void _ReadTag(uint8_t *epc, int32_t epcLength, int32_t memoryBank, int32_t offset, int32_t minNumBytes, int32_t maxNumBytes, InventoryReadTagCallback callback, int64_t inventoryToken)
{
    TagOp *op = newTagOp(OP_READ, epc, epcLength, (void *)callback);
    (void)inventoryToken;
    op->bank = memoryBank;
    op->offset = offset;
    op->minBytes = minNumBytes;
    op->maxBytes = bankSize(maxNumBytes);
    startThread(tagOpThread, op);
}

void _CustomCommandToTag(uint8_t *epc, int32_t epcLength, int32_t commandBits, uint8_t *command, int32_t commandLength, int32_t responseBitLengthNoHeaderBit, int32_t responseBitLengthWithHeaderBit, int32_t receiveTimeoutUsec, InventoryCustomCommandToTagCallback callback, int64_t inventoryToken)
{
    (void)commandBits; (void)command; (void)commandLength; (void)responseBitLengthNoHeaderBit;
    (void)responseBitLengthWithHeaderBit; (void)receiveTimeoutUsec; (void)inventoryToken;
    startThread(tagOpThread, newTagOp(OP_CUSTOM, epc, epcLength, (void *)callback));
}

void _ChangePower(double initialPowerLevel, double minPowerLevel, double maxPowerLevel, InventoryChangePowerCallback callback, int64_t inventoryToken)
{
    (void)inventoryToken;
    inventory.config[0] = initialPowerLevel;
    inventory.config[1] = minPowerLevel;
    inventory.config[2] = maxPowerLevel;
    startThread(tagOpThread, newTagOp(OP_POWER, NULL, 0, (void *)callback));
}

/* ---- firmware ---- */

static int compareVersions(const int32_t *a, const int32_t *b)
{
    int i;
    for (i = 0; i < 3; i++)
        if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
    return 0;
}

static int readVersion(const char *s, size_t length, int32_t *v)
{
    char buf[32];
    int used = 0;
    if (length == 0 || length >= sizeof buf) return 0;
    memcpy(buf, s, length);
    buf[length] = 0;
    return sscanf(buf, "%d.%d.%d%n", &v[0], &v[1], &v[2], &used) == 3 && used == (int)length;
}

/* name: <anything>_<major>.<minor>.<build>_<M-d-yyyy>.ugif, after the last path separator */
void _FirmwareCheckCompatibility(const char *name, const char *compatibility, int32_t *ret, uint8_t *retDateTime)
{
    const char *base = name, *p, *dateStart, *versionStart, *end;
    int32_t version[3], compat[3] = { 0, 0, 0 }, m, d, y;
    int used = 0;
    size_t length;
    memset(ret, 0, 8 * sizeof(int32_t));
    memset(retDateTime, 0, 20);
    if (!name) return;
    for (p = name; *p; p++)
        if (*p == '/' || *p == '\\') base = p + 1;
    length = strlen(base);
    if (length < 5 || strcmp(base + length - 5, ".ugif") != 0) return;
    end = base + length - 5;
    for (dateStart = end; dateStart > base && dateStart[-1] != '_'; dateStart--) {}
    if (dateStart == base) return;
    for (versionStart = dateStart - 1; versionStart > base && versionStart[-1] != '_'; versionStart--) {}
    if (versionStart == base || !readVersion(versionStart, (size_t)(dateStart - 1 - versionStart), version)) return;
    if ((size_t)(end - dateStart) >= 20) return;
    memcpy(retDateTime, dateStart, (size_t)(end - dateStart));
    if (sscanf((const char *)retDateTime, "%d-%d-%d%n", &m, &d, &y, &used) != 3 || used != end - dateStart) {
        memset(retDateTime, 0, 20);
        return;
    }
    if (compatibility && *compatibility && !readVersion(compatibility, strlen(compatibility), compat)) {
        memset(retDateTime, 0, 20);
        return;
    }
    memcpy(ret + 2, version, sizeof version);
    memcpy(ret + 5, compat, sizeof compat);
    if (compareVersions(firmware, compat) < 0) ret[0] = INCOMPATIBLE;
    else {
        int c = compareVersions(version, firmware);
        ret[0] = c < 0 ? DOWNGRADE : c == 0 ? SAME_VERSION : UPGRADE;
    }
}

int32_t _FirmwareUpdateIsUpdateInProgress(void) { return firmwareUpdateInProgress; }

static struct {
    int32_t version[3], length;
    FirmwareUpdateProgressCallback progress;
    FirmwareUpdateCompletedCallback completed;
} update;

#define LOADER_SIZE (12 * 16384)

static void *firmwareUpdateThread(void *arg)
{
    time_t start = time(NULL);
    int32_t done;
    (void)arg;
    /* about 3 s of making sure the loader is loaded, a call every 16k: until then the update can be cancelled */
    for (done = 0; done < LOADER_SIZE; done += 16384) {
        sleepMs(250);
        if (update.progress(done, LOADER_SIZE, 0)) {
            firmwareUpdateInProgress = 0;
            update.completed(106, (int32_t)(time(NULL) - start));
            return NULL;
        }
    }
    /* once the loader is loaded the reader can't stop, so the answer is ignored */
    for (done = 0;; done = done + 512 < update.length ? done + 512 : update.length) {
        update.progress(done, update.length, 1);
        if (done >= update.length) break;
        sleepMs(1);
    }
    memcpy(firmware, update.version, sizeof firmware);
    firmwareUpdateInProgress = 0;
    update.completed(0, (int32_t)(time(NULL) - start));
    return NULL;
}

int32_t _FirmwareUpdate(const char *fileName, const char *data, int32_t allowDowngrade, int32_t allowSameVersion, FirmwareUpdateProgressCallback progress, FirmwareUpdateCompletedCallback completed)
{
    int32_t ret[8];
    uint8_t date[20];
    _FirmwareCheckCompatibility(fileName, NULL, ret, date);
    if (ret[0] == INVALID) return 101;
    if (ret[0] == INCOMPATIBLE) return 102;
    if ((ret[0] == DOWNGRADE && !allowDowngrade) || (ret[0] == SAME_VERSION && !allowSameVersion)) return 103;
    memcpy(update.version, ret + 2, sizeof update.version);
    update.length = data ? (int32_t)strlen(data) : 0;
    update.progress = progress;
    update.completed = completed;
    firmwareUpdateInProgress = 1;
    startThread(firmwareUpdateThread, NULL);
    return 0;
}

/* ---- utilities ---- */

char *_Debug(const char *s)
{
    char line[256];
    snprintf(line, sizeof line, "stand-in reader (%s): state %d, firmware %d.%d.%d, region %d%s, inventory %s, %d rounds",
        s ? s : "", connectionState, firmware[0], firmware[1], firmware[2], regionIndex,
        userHasSetRegion ? "" : " (not set)", inventory.running ? (inventory.paused ? "paused" : "running") : "stopped",
        inventory.rounds);
    return copyString(line);
}

char *_UtilEpcToTagUri(uint8_t *epc, int32_t epcLength)
{
    char *s = malloc(32 + 2 * (size_t)(epcLength > 0 ? epcLength : 0));
    int i, n = sprintf(s, "urn:epc:raw:%d.x", epcLength * 8);
    for (i = 0; i < epcLength; i++) n += sprintf(s + n, "%02X", epc[i]);
    return s;
}
