/*
 * Stand-in for the Windows sound device (winmm.dll) behind NAudio's WaveOutEvent. Every buffer
 * written is marked done at once; its bytes are appended to the file named by WINMM_STUB_OUT
 * when that is set.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct {
    char *data;
    uint32_t buffer_length, bytes_recorded;
    uintptr_t user;
    uint32_t flags, loops;
    void *next;
    uintptr_t reserved;
} wave_header;

enum { DONE = 1, PREPARED = 2, IN_QUEUE = 0x10 };

int waveOutGetNumDevs(void) { return 1; }

int waveOutOpen(intptr_t *handle, intptr_t device, const void *format, intptr_t callback, intptr_t instance, int flags)
{
    *handle = 1;
    return 0;
}

int waveOutPrepareHeader(intptr_t handle, wave_header *header, int size) { header->flags |= PREPARED; return 0; }
int waveOutUnprepareHeader(intptr_t handle, wave_header *header, int size) { header->flags &= ~PREPARED; return 0; }

int waveOutWrite(intptr_t handle, wave_header *header, int size)
{
    const char *path = getenv("WINMM_STUB_OUT");
    FILE *f = path ? fopen(path, "ab") : NULL;
    if (f) {
        fwrite(header->data, 1, header->buffer_length, f);
        fclose(f);
    }
    header->flags = (header->flags & ~IN_QUEUE) | DONE;
    return 0;
}

int waveOutReset(intptr_t handle) { return 0; }
int waveOutClose(intptr_t handle) { return 0; }
int waveOutPause(intptr_t handle) { return 0; }
int waveOutRestart(intptr_t handle) { return 0; }
