/*
 * Stand-in for the PEAK PCAN-Basic device library (PCANBasic.dll), for running misaZa without an
 * adapter. Mono looks for "PCANBasic.dll" as libPCANBasic.so on LD_LIBRARY_PATH.
 *
 * Build:  make -C stubs/pcan
 *    or:  gcc -shared -fPIC -O2 -Wall -o libPCANBasic.so pcanbasic.c -lpthread
 * Run:    LD_LIBRARY_PATH=stubs/pcan MISAZA_PCAN_TRC=aufnahme.trc mono misaZa.exe
 *
 * Only the five entry points misaZa declares in Can.cs exist. Channel PCAN_USBBUS1 (0x51) is
 * present and free; the other USB channels (0x52..0x58) are absent. The listen-only parameter is
 * stored and read back. CAN_Initialize loads the frames of the PCAN trace file named by
 * MISAZA_PCAN_TRC (versions 1.0, 1.1 and 1.3, as misaZa writes them: time offset in ms, ID, DLC,
 * data bytes) and CAN_Read hands them out paced by their time offsets, counted from
 * CAN_Initialize, so a recording runs as if live. Once the file is used up, or when no file is
 * named, every read answers "receive queue empty".
 */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef uint32_t DWORD;
typedef uint16_t WORD;
typedef uint8_t BYTE;
typedef WORD TPCANHandle;
typedef DWORD TPCANStatus;

/* Layouts as in PCANBasic.h (and PcanNachricht / PcanZeit in Can.cs). */
typedef struct {
    DWORD ID;
    BYTE MSGTYPE;
    BYTE LEN;
    BYTE DATA[8];
} TPCANMsg;

typedef struct {
    DWORD millis;
    WORD millis_overflow;
    WORD micros;
} TPCANTimestamp;

#define PCAN_USBBUS1 0x51
#define PCAN_USBBUS8 0x58

#define PCAN_ERROR_OK 0x00000u
#define PCAN_ERROR_QRCVEMPTY 0x00020u
#define PCAN_ERROR_ILLHW 0x01400u
#define PCAN_ERROR_ILLHANDLE 0x01C00u
#define PCAN_ERROR_ILLPARAMTYPE 0x04000u
#define PCAN_ERROR_ILLPARAMVAL 0x08000u
#define PCAN_ERROR_INITIALIZE 0x4000000u

#define PCAN_LISTEN_ONLY 0x08
#define PCAN_CHANNEL_CONDITION 0x0D
#define PCAN_PARAMETER_OFF 0u
#define PCAN_PARAMETER_ON 1u
#define PCAN_CHANNEL_UNAVAILABLE 0u
#define PCAN_CHANNEL_AVAILABLE 1u
#define PCAN_CHANNEL_OCCUPIED 2u

#define PCAN_MESSAGE_STANDARD 0x00
#define PCAN_MESSAGE_RTR 0x01
#define PCAN_MESSAGE_EXTENDED 0x02

#define UMGEBUNG_TRC "MISAZA_PCAN_TRC"

typedef struct {
    double ms;        /* time offset from the trace file */
    TPCANMsg msg;
} Rahmen;

static pthread_mutex_t sperre = PTHREAD_MUTEX_INITIALIZER;
static int initialisiert = 0;
static DWORD nurHoeren = PCAN_PARAMETER_OFF;
static Rahmen *rahmen = NULL;
static size_t anzahl = 0, naechster = 0;
static uint64_t startUs = 0;   /* monotonic clock at CAN_Initialize, the timestamp base */

static uint64_t JetztUs(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000000u + (uint64_t)t.tv_nsec / 1000u;
}

static int IstUsbKanal(TPCANHandle kanal)
{
    return kanal >= PCAN_USBBUS1 && kanal <= PCAN_USBBUS8;
}

static int IstRxTx(const char *s)
{
    return strcmp(s, "Rx") == 0 || strcmp(s, "Tx") == 0;
}

/* One data line "N) ms [bus] [Rx|Tx] ID [-] DLC bytes..." into r; 0 if it carries no frame. */
static int Zeile(char *z, Rahmen *r)
{
    char *t[80];
    int n = 0;
    char *rest = NULL;
    for (char *s = strtok_r(z, " \t\r\n", &rest); s != NULL && n < 80; s = strtok_r(NULL, " \t\r\n", &rest)) t[n++] = s;
    if (n < 4 || t[0][strlen(t[0]) - 1] != ')') return 0;
    int iKennung, iDlc;
    if (IstRxTx(t[2])) { iKennung = 3; iDlc = 4; }                  /* 1.1 */
    else if (IstRxTx(t[3])) { iKennung = 4; iDlc = 6; }    /* 1.3: bus, Rx, ID, reserved */
    else { iKennung = 2; iDlc = 3; }                                 /* 1.0 */
    if (n <= iDlc) return 0;
    /* ID FFFFFFFF marks error and status lines, which are not frames. */
    if (strcasecmp(t[iKennung], "FFFFFFFF") == 0) return 0;
    char *ende;
    double ms = strtod(t[1], &ende);
    if (*ende != '\0') return 0;
    unsigned long id = strtoul(t[iKennung], &ende, 16);
    if (*ende != '\0') return 0;
    long dlc = strtol(t[iDlc], &ende, 10);
    if (*ende != '\0' || dlc < 0 || dlc > 8) return 0;
    memset(r, 0, sizeof *r);
    r->ms = ms;
    /* More than four hex digits means an extended identifier, as misaZa reads it. */
    int erweitert = strlen(t[iKennung]) > 4;
    r->msg.ID = (DWORD)(erweitert ? id & 0x1FFFFFFFu : id & 0x7FFu);
    r->msg.MSGTYPE = erweitert ? PCAN_MESSAGE_EXTENDED : PCAN_MESSAGE_STANDARD;
    r->msg.LEN = (BYTE)dlc;
    if (n > iDlc + 1 && strcmp(t[iDlc + 1], "RTR") == 0) {
        r->msg.MSGTYPE |= PCAN_MESSAGE_RTR;
        return 1;
    }
    if (n < iDlc + 1 + dlc) return 0;
    for (long i = 0; i < dlc; i++) {
        unsigned long b = strtoul(t[iDlc + 1 + i], &ende, 16);
        if (*ende != '\0' || b > 0xFF) return 0;
        r->msg.DATA[i] = (BYTE)b;
    }
    return 1;
}

static void LadeTrc(void)
{
    free(rahmen);
    rahmen = NULL;
    anzahl = naechster = 0;
    const char *pfad = getenv(UMGEBUNG_TRC);
    if (pfad == NULL || *pfad == '\0') return;
    FILE *f = fopen(pfad, "r");
    if (f == NULL) return;
    size_t platz = 0;
    char zeile[1024];
    while (fgets(zeile, sizeof zeile, f) != NULL) {
        char *z = zeile;
        while (*z == ' ' || *z == '\t') z++;
        if (*z == ';' || *z == '\0' || *z == '\n' || *z == '\r') continue;
        Rahmen r;
        if (!Zeile(z, &r)) continue;
        if (anzahl == platz) {
            platz = platz ? platz * 2 : 1024;
            Rahmen *neu = realloc(rahmen, platz * sizeof *rahmen);
            if (neu == NULL) break;
            rahmen = neu;
        }
        rahmen[anzahl++] = r;
    }
    fclose(f);
}

TPCANStatus CAN_Initialize(TPCANHandle kanal, WORD baudrate, BYTE hwTyp, DWORD ioPort, WORD interrupt)
{
    (void)baudrate; (void)hwTyp; (void)ioPort; (void)interrupt;
    if (!IstUsbKanal(kanal)) return PCAN_ERROR_ILLHANDLE;
    if (kanal != PCAN_USBBUS1) return PCAN_ERROR_ILLHW;
    pthread_mutex_lock(&sperre);
    TPCANStatus st = PCAN_ERROR_INITIALIZE;
    if (!initialisiert) {
        LadeTrc();
        startUs = JetztUs();
        initialisiert = 1;
        st = PCAN_ERROR_OK;
    }
    pthread_mutex_unlock(&sperre);
    return st;
}

TPCANStatus CAN_Uninitialize(TPCANHandle kanal)
{
    pthread_mutex_lock(&sperre);
    TPCANStatus st = PCAN_ERROR_INITIALIZE;
    if (kanal == PCAN_USBBUS1 && initialisiert) {
        initialisiert = 0;
        free(rahmen);
        rahmen = NULL;
        anzahl = naechster = 0;
        st = PCAN_ERROR_OK;
    }
    pthread_mutex_unlock(&sperre);
    return st;
}

TPCANStatus CAN_Read(TPCANHandle kanal, TPCANMsg *nachricht, TPCANTimestamp *zeit)
{
    pthread_mutex_lock(&sperre);
    TPCANStatus st;
    if (kanal != PCAN_USBBUS1 || !initialisiert) {
        st = PCAN_ERROR_INITIALIZE;
    } else if (naechster >= anzahl) {
        st = PCAN_ERROR_QRCVEMPTY;
    } else {
        /* A frame is due once as much time has passed since CAN_Initialize as lies between it
           and the first frame of the file. */
        const Rahmen *r = &rahmen[naechster];
        double abstandMs = r->ms - rahmen[0].ms;
        uint64_t abstandUs = abstandMs > 0 ? (uint64_t)(abstandMs * 1000.0 + 0.5) : 0;
        if (JetztUs() - startUs < abstandUs) {
            st = PCAN_ERROR_QRCVEMPTY;
        } else {
            naechster++;
            if (nachricht != NULL) *nachricht = r->msg;
            if (zeit != NULL) {
                uint64_t us = startUs + abstandUs;
                uint64_t ms = us / 1000u;
                zeit->millis = (DWORD)ms;
                zeit->millis_overflow = (WORD)(ms >> 32);
                zeit->micros = (WORD)(us % 1000u);
            }
            st = PCAN_ERROR_OK;
        }
    }
    pthread_mutex_unlock(&sperre);
    return st;
}

TPCANStatus CAN_GetValue(TPCANHandle kanal, BYTE parameter, void *puffer, DWORD laenge)
{
    if (puffer == NULL || laenge < sizeof(DWORD)) return PCAN_ERROR_ILLPARAMVAL;
    if (!IstUsbKanal(kanal)) return PCAN_ERROR_ILLHANDLE;
    DWORD wert;
    pthread_mutex_lock(&sperre);
    TPCANStatus st = PCAN_ERROR_OK;
    switch (parameter) {
    case PCAN_CHANNEL_CONDITION:
        if (kanal != PCAN_USBBUS1) wert = PCAN_CHANNEL_UNAVAILABLE;
        else wert = initialisiert ? PCAN_CHANNEL_OCCUPIED : PCAN_CHANNEL_AVAILABLE;
        break;
    case PCAN_LISTEN_ONLY:
        if (kanal != PCAN_USBBUS1) st = PCAN_ERROR_ILLHW;
        else wert = nurHoeren;
        break;
    default:
        st = PCAN_ERROR_ILLPARAMTYPE;
        break;
    }
    pthread_mutex_unlock(&sperre);
    if (st == PCAN_ERROR_OK) memcpy(puffer, &wert, sizeof wert);
    return st;
}

TPCANStatus CAN_SetValue(TPCANHandle kanal, BYTE parameter, void *puffer, DWORD laenge)
{
    if (puffer == NULL || laenge < sizeof(DWORD)) return PCAN_ERROR_ILLPARAMVAL;
    if (!IstUsbKanal(kanal)) return PCAN_ERROR_ILLHANDLE;
    if (parameter != PCAN_LISTEN_ONLY) return PCAN_ERROR_ILLPARAMTYPE;
    if (kanal != PCAN_USBBUS1) return PCAN_ERROR_ILLHW;
    DWORD wert;
    memcpy(&wert, puffer, sizeof wert);
    if (wert != PCAN_PARAMETER_OFF && wert != PCAN_PARAMETER_ON) return PCAN_ERROR_ILLPARAMVAL;
    pthread_mutex_lock(&sperre);
    nurHoeren = wert;
    pthread_mutex_unlock(&sperre);
    return PCAN_ERROR_OK;
}
