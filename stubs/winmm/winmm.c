/* Stand-in for the Windows capture API (winmm.dll) that the mod's WaveIn.cs imports.
 * One capture device, "Stand-in Microphone". While started, a thread fills the queued buffers in
 * real time with the host's microphone WAV (from the moment the host set it) (converted to the opened format, 16 kHz mono 16-bit),
 * then silence; with the input off it delivers silence. The host sets the input with
 * StandInSetMicInput(path) (NULL or "" = off). Built by stubs/Host/Host.csproj as winmm.dll. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WAVE_MAPPER 0xFFFFFFFFu
#define MAX_QUEUE 64

typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; uint16_t szPname[32]; uint32_t dwFormats; uint16_t wChannels, wReserved1; } WAVEINCAPSW;
typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec; uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
typedef struct { char *lpData; uint32_t dwBufferLength, dwBytesRecorded; void *dwUser; uint32_t dwFlags, dwLoops; void *lpNext, *reserved; } WAVEHDR;

typedef struct {
    pthread_t thread;
    pthread_mutex_t lock;
    int started, gen;
    WAVEHDR *queue[MAX_QUEUE];
    int count;
    int16_t *input;           /* the current input at 16 kHz, or NULL */
    long length, position;    /* samples */
    double delivered;         /* seconds of audio delivered since start */
} Device;

static pthread_mutex_t input_lock = PTHREAD_MUTEX_INITIALIZER;
static char input_path[4096];
static int input_gen;
static double input_since;
static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

void StandInSetMicInput(const char *path)
{
    pthread_mutex_lock(&input_lock);
    snprintf(input_path, sizeof input_path, "%s", path ? path : "");
    input_gen++;
    input_since = now();
    pthread_mutex_unlock(&input_lock);
}

static uint32_t u32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* Reads a 16-bit PCM WAV (as the host's microphone command does), mixes it to mono and resamples it to 16 kHz. */
static int16_t *load_wav(const char *path, long *length)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *b = malloc(size > 12 ? size : 12);
    size = (long)fread(b, 1, size, f);
    fclose(f);
    int16_t *out = NULL;
    unsigned channels = 0, rate = 0, bits = 0;
    for (long p = 12; size >= 12 && !memcmp(b, "RIFF", 4) && p + 8 <= size;) {
        uint32_t len = u32(b + p + 4);
        const unsigned char *d = b + p + 8;
        if (!memcmp(b + p, "fmt ", 4) && len >= 16) {
            channels = d[2] | d[3] << 8; rate = u32(d + 4); bits = d[14] | d[15] << 8;
        } else if (!memcmp(b + p, "data", 4) && channels && rate && bits == 16) {
            if (len > size - p - 8) len = size - p - 8;
            long frames = len / (channels * 2);
            *length = (long)((double)frames * 16000 / rate);
            out = calloc(*length + 1, sizeof *out);
            for (long i = 0; i < *length; i++) {
                long src = (long)((double)i * rate / 16000);
                double sum = 0;
                for (unsigned c = 0; c < channels; c++) {
                    const unsigned char *s = d + (src * channels + c) * 2;
                    sum += (int16_t)(s[0] | s[1] << 8);
                }
                out[i] = (int16_t)(sum / channels);
            }
            break;
        }
        p += 8 + len + (len & 1);
    }
    free(b);
    return out;
}

/* Fills the oldest queued buffer whenever real time has caught up with it. */
static void *capture(void *arg)
{
    Device *d = arg;
    double start = now();
    for (;;) {
        pthread_mutex_lock(&input_lock);
        if (d->gen != input_gen) {
            d->gen = input_gen;
            free(d->input);
            d->input = input_path[0] ? load_wav(input_path, &d->length) : NULL;
            d->position = (long)((now() - input_since) * 16000); /* it plays from when it was set */
        }
        pthread_mutex_unlock(&input_lock);

        pthread_mutex_lock(&d->lock);
        if (!d->started) { pthread_mutex_unlock(&d->lock); break; }
        while (d->count > 0 && now() - start >= d->delivered + d->queue[0]->dwBufferLength / 32000.0) {
            WAVEHDR *h = d->queue[0];
            int16_t *s = (int16_t *)h->lpData;
            uint32_t n = h->dwBufferLength / 2;
            for (uint32_t i = 0; i < n; i++)
                s[i] = d->input && d->position < d->length ? d->input[d->position++] : 0;
            d->delivered += n / 16000.0;
            h->dwBytesRecorded = n * 2;
            __atomic_or_fetch(&h->dwFlags, WHDR_DONE, __ATOMIC_RELEASE);
            memmove(d->queue, d->queue + 1, --d->count * sizeof *d->queue);
        }
        /* Time that passes with no buffer queued is lost, as on a real device. */
        if (d->count == 0 && now() - start > d->delivered + 0.1) d->delivered = now() - start;
        pthread_mutex_unlock(&d->lock);
        usleep(5000);
    }
    return NULL;
}

uint32_t waveInGetNumDevs(void) { return 1; }

int waveInGetDevCapsW(uintptr_t id, WAVEINCAPSW *caps, int size)
{
    if (id != 0 && id != WAVE_MAPPER) return 2; /* MMSYSERR_BADDEVICEID */
    if (!caps || size < (int)sizeof *caps) return 11; /* MMSYSERR_INVALPARAM */
    memset(caps, 0, sizeof *caps);
    const char *name = "Stand-in Microphone";
    for (int i = 0; name[i]; i++) caps->szPname[i] = (uint16_t)name[i];
    caps->wChannels = 1;
    return 0;
}

int waveInOpen(Device **h, uint32_t id, const WAVEFORMATEX *fmt, void *cb, void *inst, uint32_t flags)
{
    (void)cb; (void)inst; (void)flags;
    if (id != 0 && id != WAVE_MAPPER) return 2;
    if (fmt->wFormatTag != 1 || fmt->nChannels != 1 || fmt->nSamplesPerSec != 16000 || fmt->wBitsPerSample != 16)
        return 32; /* WAVERR_BADFORMAT */
    Device *d = calloc(1, sizeof *d);
    pthread_mutex_init(&d->lock, NULL);
    d->gen = -1;
    *h = d;
    return 0;
}

int waveInPrepareHeader(Device *d, WAVEHDR *h, int size) { (void)d; (void)size; h->dwFlags |= WHDR_PREPARED; return 0; }
int waveInUnprepareHeader(Device *d, WAVEHDR *h, int size) { (void)d; (void)size; h->dwFlags &= ~WHDR_PREPARED; return 0; }

int waveInAddBuffer(Device *d, WAVEHDR *h, int size)
{
    (void)size;
    pthread_mutex_lock(&d->lock);
    int rc = d->count < MAX_QUEUE ? 0 : 11;
    if (!rc) { h->dwFlags &= ~WHDR_DONE; d->queue[d->count++] = h; }
    pthread_mutex_unlock(&d->lock);
    return rc;
}

int waveInStart(Device *d)
{
    pthread_mutex_lock(&d->lock);
    int start = !d->started;
    d->started = 1;
    pthread_mutex_unlock(&d->lock);
    if (start) pthread_create(&d->thread, NULL, capture, d);
    return 0;
}

int waveInStop(Device *d)
{
    pthread_mutex_lock(&d->lock);
    int was = d->started;
    d->started = 0;
    pthread_mutex_unlock(&d->lock);
    if (was) pthread_join(d->thread, NULL);
    return 0;
}

/* Stops and hands back every queued buffer as done. */
int waveInReset(Device *d)
{
    waveInStop(d);
    pthread_mutex_lock(&d->lock);
    for (int i = 0; i < d->count; i++) d->queue[i]->dwFlags |= WHDR_DONE;
    d->count = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveInClose(Device *d)
{
    waveInReset(d);
    free(d->input);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return 0;
}
