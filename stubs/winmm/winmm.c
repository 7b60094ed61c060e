/*
 * Stand-in for the Windows MIDI API (winmm.dll) that TellaTra.MidiIO calls: a console made of
 * files in the stand-ins' state folder ($STANDIN_DIR, default /tmp/evtefen-standin).
 *   midi-ports      one port name a line; each line is an input and an output port, e.g. Zalbevan
 *   <name>.in       a FIFO, made at midiInOpen: each line written to it is one short message as
 *                   hex bytes ("90 5F 7F"), handed to the open input's callback as MIM_DATA with the
 *                   milliseconds since midiInStart as its time stamp
 *   <name>.out      each short message sent to the output port is appended here as a hex line
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define MIM_DATA 0x3C3
#define MOD_MIDIPORT 1
#define NAME_LEN 32

typedef void (*midi_in_proc)(void *handle, unsigned int msg, uintptr_t instance, uintptr_t param1, uintptr_t param2);

typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; char szPname[NAME_LEN]; uint32_t dwSupport; } MIDIINCAPSA;
typedef struct {
    uint16_t wMid, wPid; uint32_t vDriverVersion; char szPname[NAME_LEN];
    uint16_t wTechnology, wVoices, wNotes, wChannelMask; uint32_t dwSupport;
} MIDIOUTCAPSA;

typedef struct {
    midi_in_proc callback;
    uintptr_t instance;
    int fd;
    volatile int started, closing;
    struct timespec start;
    pthread_t reader;
} midi_in;

typedef struct { int fd; } midi_out;

static const char *state_folder(void)
{
    const char *dir = getenv("STANDIN_DIR");
    return dir && *dir ? dir : "/tmp/evtefen-standin";
}

/* The name of port 'index' from midi-ports into name; the number of ports when index is -1. */
static int port_name(int index, char name[NAME_LEN])
{
    char path[4096], line[256];
    int count = 0;
    snprintf(path, sizeof path, "%s/midi-ports", state_folder());
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!*line) continue;
        if (count++ == index) {
            line[NAME_LEN - 1] = 0; /* names are cut to the 32 characters of szPname */
            memset(name, 0, NAME_LEN);
            memcpy(name, line, strlen(line));
            break;
        }
    }
    fclose(f);
    return count;
}

static int open_port_file(unsigned int id, const char *suffix, char path[4096])
{
    char name[NAME_LEN];
    if ((int)id < 0 || port_name((int)id, name) <= (int)id) return -1;
    snprintf(path, 4096, "%s/%s.%s", state_folder(), name, suffix);
    return 0;
}

unsigned int midiInGetNumDevs(void) { return (unsigned int)port_name(-1, NULL); }
unsigned int midiOutGetNumDevs(void) { return (unsigned int)port_name(-1, NULL); }

unsigned int midiInGetDevCapsA(uintptr_t id, MIDIINCAPSA *caps, unsigned int size)
{
    char name[NAME_LEN];
    if (!caps || size < sizeof *caps) return MMSYSERR_INVALPARAM;
    if (port_name((int)id, name) <= (int)id) return MMSYSERR_BADDEVICEID;
    memset(caps, 0, sizeof *caps);
    memcpy(caps->szPname, name, NAME_LEN);
    return MMSYSERR_NOERROR;
}

unsigned int midiOutGetDevCapsA(uintptr_t id, MIDIOUTCAPSA *caps, unsigned int size)
{
    char name[NAME_LEN];
    if (!caps || size < sizeof *caps) return MMSYSERR_INVALPARAM;
    if (port_name((int)id, name) <= (int)id) return MMSYSERR_BADDEVICEID;
    memset(caps, 0, sizeof *caps);
    memcpy(caps->szPname, name, NAME_LEN);
    caps->wTechnology = MOD_MIDIPORT;
    caps->wChannelMask = 0xFFFF;
    return MMSYSERR_NOERROR;
}

static void deliver(midi_in *in, char *line)
{
    unsigned long packed = 0;
    char *p = line, *end;
    for (int i = 0; i < 3; i++, p = end) {
        unsigned long byte = strtoul(p, &end, 16);
        if (end == p) break;
        packed |= (byte & 0xFF) << (8 * i);
    }
    if (!packed || !in->started) return;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    long ms = (now.tv_sec - in->start.tv_sec) * 1000 + (now.tv_nsec - in->start.tv_nsec) / 1000000;
    in->callback(in, MIM_DATA, in->instance, packed, (uintptr_t)ms);
}

static void *read_input(void *arg)
{
    midi_in *in = arg;
    char buffer[4096];
    size_t used = 0;
    while (!in->closing) {
        struct pollfd pfd = { in->fd, POLLIN, 0 };
        if (poll(&pfd, 1, 100) <= 0) continue;
        ssize_t n = read(in->fd, buffer + used, sizeof buffer - 1 - used);
        if (n <= 0) continue;
        used += (size_t)n;
        buffer[used] = 0;
        char *line = buffer, *newline;
        while ((newline = strchr(line, '\n'))) {
            *newline = 0;
            deliver(in, line);
            line = newline + 1;
        }
        used = strlen(line);
        memmove(buffer, line, used + 1);
        if (used == sizeof buffer - 1) used = 0; /* a line too long for the buffer is dropped */
    }
    return NULL;
}

unsigned int midiInOpen(void **handle, unsigned int id, uintptr_t callback, uintptr_t instance, unsigned int flags)
{
    char path[4096];
    (void)flags;
    if (!handle || !callback) return MMSYSERR_INVALPARAM;
    if (open_port_file(id, "in", path) < 0) return MMSYSERR_BADDEVICEID;
    if (mkfifo(path, 0666) < 0 && errno != EEXIST) return MMSYSERR_ERROR;
    /* Read and write, so the FIFO stays open between writers and a writer never blocks. */
    int fd = open(path, O_RDWR | O_NONBLOCK);
    if (fd < 0) return MMSYSERR_ERROR;
    midi_in *in = calloc(1, sizeof *in);
    in->callback = (midi_in_proc)callback;
    in->instance = instance;
    in->fd = fd;
    if (pthread_create(&in->reader, NULL, read_input, in) != 0) {
        close(fd);
        free(in);
        return MMSYSERR_ERROR;
    }
    *handle = in;
    return MMSYSERR_NOERROR;
}

unsigned int midiInStart(void *handle)
{
    midi_in *in = handle;
    if (!in) return MMSYSERR_INVALHANDLE;
    clock_gettime(CLOCK_MONOTONIC, &in->start);
    in->started = 1;
    return MMSYSERR_NOERROR;
}

unsigned int midiInStop(void *handle)
{
    midi_in *in = handle;
    if (!in) return MMSYSERR_INVALHANDLE;
    in->started = 0;
    return MMSYSERR_NOERROR;
}

unsigned int midiInReset(void *handle) { return midiInStop(handle); }

unsigned int midiInClose(void *handle)
{
    midi_in *in = handle;
    if (!in) return MMSYSERR_INVALHANDLE;
    in->started = 0;
    in->closing = 1;
    if (pthread_equal(pthread_self(), in->reader)) {
        pthread_detach(in->reader); /* closed from its own callback: the thread ends by itself */
        return MMSYSERR_NOERROR;
    }
    pthread_join(in->reader, NULL);
    close(in->fd);
    free(in);
    return MMSYSERR_NOERROR;
}

unsigned int midiOutOpen(void **handle, unsigned int id, uintptr_t callback, uintptr_t instance, unsigned int flags)
{
    char path[4096];
    (void)callback; (void)instance; (void)flags;
    if (!handle) return MMSYSERR_INVALPARAM;
    if (open_port_file(id, "out", path) < 0) return MMSYSERR_BADDEVICEID;
    int fd = open(path, O_WRONLY | O_CREAT | O_APPEND, 0666);
    if (fd < 0) return MMSYSERR_ERROR;
    midi_out *out = calloc(1, sizeof *out);
    out->fd = fd;
    *handle = out;
    return MMSYSERR_NOERROR;
}

unsigned int midiOutShortMsg(void *handle, unsigned int message)
{
    midi_out *out = handle;
    char line[16];
    if (!out) return MMSYSERR_INVALHANDLE;
    unsigned int status = message & 0xFF, kind = status & 0xF0;
    int bytes = (kind == 0xC0 || kind == 0xD0) ? 2 : 3;
    int n = bytes == 2 ? snprintf(line, sizeof line, "%02X %02X\n", status, (message >> 8) & 0xFF)
                       : snprintf(line, sizeof line, "%02X %02X %02X\n", status, (message >> 8) & 0xFF, (message >> 16) & 0xFF);
    return write(out->fd, line, (size_t)n) == n ? MMSYSERR_NOERROR : MMSYSERR_ERROR;
}

unsigned int midiOutReset(void *handle) { return handle ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE; }

unsigned int midiOutClose(void *handle)
{
    midi_out *out = handle;
    if (!out) return MMSYSERR_INVALHANDLE;
    close(out->fd);
    free(out);
    return MMSYSERR_NOERROR;
}
