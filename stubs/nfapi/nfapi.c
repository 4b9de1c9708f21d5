/*
 * STAND-IN for nfapi.dll, the user-mode library of the NetFilter driver, used only so the SyvoLio
 * networking worker (SyvoLio.Networking/src/NetFilterApi.cs, PerAppCapture.cs) can load it and
 * run where the kernel driver does not exist (Windows builds under Wine). It is NOT the real
 * library: it opens no device and raises no event, so no traffic is ever captured.
 *
 * It exports, undecorated and cdecl, exactly the functions NetFilterApi.cs declares:
 *   nf_init, nf_free, nf_setOptions, nf_setRulesEx, nf_addRuleEx, nf_deleteRules,
 *   nf_tcpDisableFiltering, nf_udpDisableFiltering, nf_tcpPostSend, nf_tcpPostReceive,
 *   nf_udpPostSend, nf_udpPostReceive.
 * nf_init keeps the driver name and the event table pointer (never calling into it); options and
 * rules are kept in memory. Calls about a connection or flow id return NF_STATUS_INVALID_ENDPOINT_ID,
 * since no id is ever handed out (the worker ignores their results). When the environment variable
 * NFAPI_STANDIN_LOG names a file, each call appends one line to it, plus one per rule received (for
 * checking a run by hand).
 */
#include <windows.h>
#include <stdarg.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Status codes of the real API (NF_STATUS). */
#define NF_STATUS_SUCCESS              0
#define NF_STATUS_FAIL                -1
#define NF_STATUS_INVALID_ENDPOINT_ID -2
#define NF_STATUS_NOT_INITIALIZED     -3

#define NF_EXPORT __declspec(dllexport)

/*
 * The rule record exactly as NetFilterApi.Rule marshals it: Pack=1, 643 bytes, ProcessName as 260
 * UTF-16 units.
 */
#pragma pack(push, 1)
typedef struct NF_RULE_EX
{
    int protocol;                    /* 0 any, 6 TCP, 17 UDP */
    unsigned long processId;         /* 0 any */
    unsigned char direction;
    unsigned short localPort;
    unsigned short remotePort;
    unsigned short ipFamily;         /* 2 IPv4, 23 IPv6 */
    unsigned char addresses[64];     /* local/remote address and mask bytes */
    unsigned long filteringFlag;
    unsigned short processName[260]; /* UTF-16 mask, e.g. *\game.exe */
    unsigned char tail[36];
    unsigned long proxyId;
} NF_RULE_EX;
#pragma pack(pop)

_Static_assert(sizeof(NF_RULE_EX) == 643, "NF_RULE_EX must match NetFilterApi.Rule (643 bytes)");
_Static_assert(offsetof(NF_RULE_EX, addresses) == 15 && offsetof(NF_RULE_EX, filteringFlag) == 79
    && offsetof(NF_RULE_EX, processName) == 83 && offsetof(NF_RULE_EX, proxyId) == 639, "NF_RULE_EX field offsets");
_Static_assert(sizeof(unsigned long) == 4, "unsigned long must be 32-bit (LLP64)");

static SRWLOCK lock = SRWLOCK_INIT;
static int initialized;
static char driverName[64];
static void *eventTable;              /* kept, never called: no events are raised */
static unsigned long optionThreads, optionFlags;
static NF_RULE_EX *rules;
static int ruleCount, ruleCapacity;

static void trace(const char *format, ...)
{
    char path[MAX_PATH];
    DWORD length = GetEnvironmentVariableA("NFAPI_STANDIN_LOG", path, sizeof path);
    if (length == 0 || length >= sizeof path) return;
    FILE *file = fopen(path, "a");
    if (!file) return;
    va_list args;
    va_start(args, format);
    vfprintf(file, format, args);
    va_end(args);
    fputc('\n', file);
    fclose(file);
}

/* With tracing on, one line per rule: protocol, pid, family, flag and the UTF-16 process mask. */
static void traceRules(const NF_RULE_EX *list, int count)
{
    if (!list || GetEnvironmentVariableA("NFAPI_STANDIN_LOG", NULL, 0) == 0) return;
    for (int i = 0; i < count; i++)
    {
        WCHAR wide[261];
        char mask[1044];
        memcpy(wide, list[i].processName, sizeof list[i].processName);
        wide[260] = 0;
        if (!WideCharToMultiByte(CP_UTF8, 0, wide, -1, mask, sizeof mask, NULL, NULL)) strcpy(mask, "?");
        trace("  rule[%d] protocol=%d pid=%lu family=%u flags=%lu mask=%s", i, list[i].protocol,
              list[i].processId, list[i].ipFamily, list[i].filteringFlag, mask);
    }
}

/* Makes room for count rules; the caller holds the lock. */
static int reserve(int count)
{
    if (count <= ruleCapacity) return 1;
    int capacity = ruleCapacity ? ruleCapacity : 16;
    while (capacity < count) capacity *= 2;
    NF_RULE_EX *grown = realloc(rules, (size_t)capacity * sizeof *rules);
    if (!grown) return 0;
    rules = grown; ruleCapacity = capacity;
    return 1;
}

NF_EXPORT int __cdecl nf_init(const char *driver, void *events)
{
    int status = NF_STATUS_SUCCESS;
    AcquireSRWLockExclusive(&lock);
    if (!driver || !*driver || !events || initialized) status = NF_STATUS_FAIL;
    else
    {
        strncpy(driverName, driver, sizeof driverName - 1);
        driverName[sizeof driverName - 1] = 0;
        eventTable = events;
        initialized = 1;
    }
    ReleaseSRWLockExclusive(&lock);
    trace("nf_init driver=%s status=%d", driver ? driver : "(null)", status);
    return status;
}

NF_EXPORT void __cdecl nf_free(void)
{
    AcquireSRWLockExclusive(&lock);
    initialized = 0; eventTable = NULL; driverName[0] = 0;
    free(rules); rules = NULL; ruleCount = ruleCapacity = 0;
    ReleaseSRWLockExclusive(&lock);
    trace("nf_free");
}

NF_EXPORT void __cdecl nf_setOptions(unsigned long threads, unsigned long flags)
{
    AcquireSRWLockExclusive(&lock);
    optionThreads = threads; optionFlags = flags;
    ReleaseSRWLockExclusive(&lock);
    trace("nf_setOptions threads=%lu flags=%lu", threads, flags);
}

/* Replaces every rule with the given list. */
NF_EXPORT int __cdecl nf_setRulesEx(const NF_RULE_EX *list, int count)
{
    int status = NF_STATUS_SUCCESS;
    AcquireSRWLockExclusive(&lock);
    if (!initialized) status = NF_STATUS_NOT_INITIALIZED;
    else if (count < 0 || (count > 0 && !list) || !reserve(count)) status = NF_STATUS_FAIL;
    else
    {
        if (count > 0) memcpy(rules, list, (size_t)count * sizeof *rules);
        ruleCount = count;
    }
    ReleaseSRWLockExclusive(&lock);
    trace("nf_setRulesEx count=%d status=%d", count, status);
    if (status == NF_STATUS_SUCCESS) traceRules(list, count);
    return status;
}

/* Adds one rule at the head (toHead != 0) or the tail of the list. */
NF_EXPORT int __cdecl nf_addRuleEx(const NF_RULE_EX *rule, int toHead)
{
    int status = NF_STATUS_SUCCESS;
    AcquireSRWLockExclusive(&lock);
    if (!initialized) status = NF_STATUS_NOT_INITIALIZED;
    else if (!rule || !reserve(ruleCount + 1)) status = NF_STATUS_FAIL;
    else if (toHead)
    {
        memmove(rules + 1, rules, (size_t)ruleCount * sizeof *rules);
        rules[0] = *rule; ruleCount++;
    }
    else rules[ruleCount++] = *rule;
    ReleaseSRWLockExclusive(&lock);
    trace("nf_addRuleEx toHead=%d status=%d", toHead, status);
    if (status == NF_STATUS_SUCCESS) traceRules(rule, 1);
    return status;
}

NF_EXPORT int __cdecl nf_deleteRules(void)
{
    int status = NF_STATUS_SUCCESS;
    AcquireSRWLockExclusive(&lock);
    if (!initialized) status = NF_STATUS_NOT_INITIALIZED;
    else ruleCount = 0;
    ReleaseSRWLockExclusive(&lock);
    trace("nf_deleteRules status=%d", status);
    return status;
}

/* No connection or flow ever exists here, so every id is unknown. */
static int endpoint(const char *name, unsigned long long id)
{
    AcquireSRWLockShared(&lock);
    int status = initialized ? NF_STATUS_INVALID_ENDPOINT_ID : NF_STATUS_NOT_INITIALIZED;
    ReleaseSRWLockShared(&lock);
    trace("%s id=%llu status=%d", name, id, status);
    return status;
}

NF_EXPORT int __cdecl nf_tcpDisableFiltering(unsigned long long id)
{
    return endpoint("nf_tcpDisableFiltering", id);
}

NF_EXPORT int __cdecl nf_udpDisableFiltering(unsigned long long id)
{
    return endpoint("nf_udpDisableFiltering", id);
}

NF_EXPORT int __cdecl nf_tcpPostSend(unsigned long long id, const char *data, int length)
{
    (void)data; (void)length;
    return endpoint("nf_tcpPostSend", id);
}

NF_EXPORT int __cdecl nf_tcpPostReceive(unsigned long long id, const char *data, int length)
{
    (void)data; (void)length;
    return endpoint("nf_tcpPostReceive", id);
}

NF_EXPORT int __cdecl nf_udpPostSend(unsigned long long id, const unsigned char *address, const char *data, int length, void *options)
{
    (void)address; (void)data; (void)length; (void)options;
    return endpoint("nf_udpPostSend", id);
}

NF_EXPORT int __cdecl nf_udpPostReceive(unsigned long long id, const unsigned char *address, const char *data, int length, void *options)
{
    (void)address; (void)data; (void)length; (void)options;
    return endpoint("nf_udpPostReceive", id);
}
