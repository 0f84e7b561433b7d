/*
 * Stand-in for the DNP printer status libraries (CxStat64.dll, Cx2Stat64.dll, DS820Stat64.dll,
 * QW410Stat64.dll, CyStat64.dll), for winspool.drv's OpenPrinter/ClosePrinter and for dbghelp.dll's
 * MiniDumpWriteDump. One file, built by gcc into each of those file names beside Print.Events.exe.
 * The status calls answer from the stand-in printer's media state, which its CUPS backend (dnpusb)
 * keeps in /var/spool/dnp-standin/media as "<remaining prints> <media>".
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MEDIA_STATE "/var/spool/dnp-standin/media"

extern void *cupsGetNamedDest(void *http, const char *name, const char *instance);
extern void cupsFreeDests(int num_dests, void *dests);

static int read_media(int *remaining, char *media, size_t size)
{
    char line[300];
    FILE *f = fopen(MEDIA_STATE, "r");
    int ok = f && fgets(line, sizeof line, f) && sscanf(line, "%d %255[^\n]", remaining, media) == 2;
    if (f) fclose(f);
    if (ok && strlen(media) >= size) media[size - 1] = 0;
    return ok;
}

/* UTF-16 (CharSet.Unicode) to ASCII; the names used here are ASCII. */
static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++) out[i] = (char)wide[i];
    out[i] = 0;
}

/* Port 1 for a port of the stand-in printer (its name starts with DNPUSB, any case), else -1. */
int PortInitialize(const uint16_t *port_name)
{
    char name[256];
    narrow(port_name, name, sizeof name);
    return strncasecmp(name, "DNPUSB", 6) == 0 ? 1 : -1;
}

int GetMediaCounter(int port)
{
    int remaining;
    char media[256];
    return port == 1 && read_media(&remaining, media, sizeof media) ? remaining : -1;
}

int GetMedia(int port, char *buffer)
{
    int remaining;
    char media[256];
    if (port != 1 || !read_media(&remaining, media, sizeof media)) return -1;
    strcpy(buffer, media);
    return (int)strlen(media);
}

/* 1 when media is loaded, 0 when the printer has none left, -1 when there is no printer. */
int GetMediaIdSetInfo(int port)
{
    int remaining;
    char media[256];
    if (port != 1 || !read_media(&remaining, media, sizeof media)) return -1;
    return remaining > 0;
}

/* Succeeds for a CUPS queue of that name; the handle is the queue's destination. */
int OpenPrinter(const uint16_t *printer_name, void **handle, void *defaults)
{
    char name[256];
    narrow(printer_name, name, sizeof name);
    *handle = cupsGetNamedDest(NULL, name, NULL);
    return *handle != NULL;
}

int ClosePrinter(void *handle)
{
    if (!handle) return 0;
    cupsFreeDests(1, handle);
    return 1;
}

/* A plain dump of the process: its /proc status and memory map, written to the file descriptor. */
int MiniDumpWriteDump(void *process, uint32_t pid, intptr_t file, int type, void *exception, void *user, void *callback)
{
    static const char *parts[] = { "status", "maps" };
    char path[64], buffer[4096];
    for (int i = 0; i < 2; i++)
    {
        snprintf(path, sizeof path, "/proc/%u/%s", pid, parts[i]);
        FILE *f = fopen(path, "r");
        if (!f) return 0;
        dprintf((int)file, "== %s\n", path);
        size_t n;
        while ((n = fread(buffer, 1, sizeof buffer, f)) > 0)
            if (write((int)file, buffer, n) != (ssize_t)n) { fclose(f); return 0; }
        fclose(f);
    }
    return 1;
}
