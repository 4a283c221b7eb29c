/*
 * Stand-in for librtlsdr: simulated RTL-SDR dongles for running the agent without hardware.
 * Every handle drives the same receiver. It hears one transmitter:
 *   RTLSDR_STUB_TX_HZ     its frequency in Hz (default 100 MHz)
 *   RTLSDR_STUB_TX_MODE   FM (5 kHz deviation, the default) or AM (full depth)
 *   RTLSDR_STUB_TX_AUDIO  a 16 kHz 16-bit mono WAV played in a loop; without it a 1 kHz tone
 * heard only while tuned within half the sample rate of it, mixed to its offset, always under
 * a few LSB of receiver noise. The tuner gain is kept and read back, not applied to the samples.
 * RTLSDR_STUB_DEVICES sets how many dongles there are (default 1).
 * Samples are unsigned 8-bit I/Q pairs; read_async is paced in real time.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void (*rtlsdr_read_async_cb_t)(unsigned char *buf, uint32_t len, void *ctx);
typedef struct rtlsdr_dev { volatile int cancel; } rtlsdr_dev_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint32_t center_freq = 100000000, sample_rate = 2048000;
static double tx_hz, carrier_phase, clock_s;
static int tx_am, loaded, tuner_gain;
static int16_t *audio;
static size_t audio_len;
static uint64_t noise_state = 88172645463325252ULL;

static void load_settings(void)
{
    const char *v = getenv("RTLSDR_STUB_TX_HZ");
    tx_hz = v ? atof(v) : 100e6;
    v = getenv("RTLSDR_STUB_TX_MODE");
    tx_am = v && strcmp(v, "AM") == 0;
    if (loaded) return;
    loaded = 1;
    v = getenv("RTLSDR_STUB_TX_AUDIO");
    FILE *f = v ? fopen(v, "rb") : NULL;
    if (!f) return;
    /* Walk the RIFF chunks to "data"; the format is taken to be 16 kHz 16-bit mono. */
    char id[4];
    uint32_t size;
    fseek(f, 12, SEEK_SET);
    while (fread(id, 1, 4, f) == 4 && fread(&size, 4, 1, f) == 1) {
        if (memcmp(id, "data", 4) == 0) {
            audio = malloc(size);
            audio_len = audio ? fread(audio, 2, size / 2, f) : 0;
            break;
        }
        fseek(f, size + (size & 1), SEEK_CUR);
    }
    fclose(f);
}

static double noise(void)
{
    /* xorshift, summed to a rough Gaussian of about 2 LSB deviation */
    double sum = 0;
    for (int k = 0; k < 4; k++) {
        noise_state ^= noise_state << 13;
        noise_state ^= noise_state >> 7;
        noise_state ^= noise_state << 17;
        sum += (double)(noise_state >> 11) / 9007199254740992.0 - 0.5;
    }
    return sum * 3.5;
}

static unsigned char to_byte(double v)
{
    v = floor(v + 127.5 + 0.5);
    return v < 0 ? 0 : v > 255 ? 255 : (unsigned char)v;
}

static void generate(unsigned char *buf, uint32_t len)
{
    pthread_mutex_lock(&lock);
    load_settings();
    double offset = tx_hz - (double)center_freq, dt = 1.0 / sample_rate;
    int heard = fabs(offset) < sample_rate / 2.0;
    for (uint32_t n = 0; n + 1 < len; n += 2) {
        double a = audio_len ? audio[(size_t)(clock_s * 16000) % audio_len] / 32768.0
                             : sin(2 * M_PI * 1000 * clock_s);
        double i = noise(), q = noise();
        if (heard) {
            double amplitude = 100;
            if (tx_am) amplitude *= (1 + a) / 2;
            carrier_phase += 2 * M_PI * (offset + (tx_am ? 0 : 5000 * a)) * dt;
            carrier_phase = fmod(carrier_phase, 2 * M_PI);
            i += amplitude * cos(carrier_phase);
            q += amplitude * sin(carrier_phase);
        }
        buf[n] = to_byte(i);
        buf[n + 1] = to_byte(q);
        clock_s += dt;
    }
    pthread_mutex_unlock(&lock);
}

static uint32_t device_count(void)
{
    const char *v = getenv("RTLSDR_STUB_DEVICES");
    return v ? (uint32_t)atoi(v) : 1;
}

uint32_t rtlsdr_get_device_count(void) { return device_count(); }

const char *rtlsdr_get_device_name(uint32_t index)
{
    return index < device_count() ? "Generic RTL2832U OEM" : "";
}

int rtlsdr_get_device_usb_strings(uint32_t index, char *manufact, char *product, char *serial)
{
    if (index >= device_count()) return -1;
    strcpy(manufact, "Realtek");
    strcpy(product, "RTL2838UHIDIR");
    sprintf(serial, "%08u", index + 1);
    return 0;
}

int rtlsdr_open(rtlsdr_dev_t **dev, uint32_t index)
{
    *dev = NULL;
    if (index >= device_count()) return -1;
    *dev = calloc(1, sizeof(rtlsdr_dev_t));
    return *dev ? 0 : -1;
}

int rtlsdr_close(rtlsdr_dev_t *dev) { free(dev); return 0; }
int rtlsdr_reset_buffer(rtlsdr_dev_t *dev) { return 0; }
int rtlsdr_set_center_freq(rtlsdr_dev_t *dev, uint32_t freq) { center_freq = freq; return 0; }
uint32_t rtlsdr_get_center_freq(rtlsdr_dev_t *dev) { return center_freq; }
int rtlsdr_set_sample_rate(rtlsdr_dev_t *dev, uint32_t rate) { if (rate) sample_rate = rate; return 0; }
uint32_t rtlsdr_get_sample_rate(rtlsdr_dev_t *dev) { return sample_rate; }
int rtlsdr_set_agc_mode(rtlsdr_dev_t *dev, int on) { return 0; }
int rtlsdr_set_tuner_gain_mode(rtlsdr_dev_t *dev, int manual) { return 0; }
int rtlsdr_set_tuner_gain(rtlsdr_dev_t *dev, int gain) { tuner_gain = gain; return 0; }
int rtlsdr_get_tuner_gain(rtlsdr_dev_t *dev) { return tuner_gain; }
int rtlsdr_set_freq_correction(rtlsdr_dev_t *dev, int ppm) { return 0; }

int rtlsdr_read_sync(rtlsdr_dev_t *dev, void *buf, int len, int *n_read)
{
    generate(buf, (uint32_t)len);
    *n_read = len;
    return 0;
}

int rtlsdr_read_async(rtlsdr_dev_t *dev, rtlsdr_read_async_cb_t cb, void *ctx, uint32_t buf_num, uint32_t buf_len)
{
    if (buf_len == 0) buf_len = 16 * 32 * 512;
    unsigned char *buf = malloc(buf_len);
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    dev->cancel = 0;
    while (buf && !dev->cancel) {
        generate(buf, buf_len);
        cb(buf, buf_len, ctx);
        /* wait until the buffer's worth of time has passed */
        long ns = (long)(buf_len / 2 * 1e9 / sample_rate);
        next.tv_nsec += ns % 1000000000L;
        next.tv_sec += ns / 1000000000L + next.tv_nsec / 1000000000L;
        next.tv_nsec %= 1000000000L;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
    }
    free(buf);
    return 0;
}

int rtlsdr_cancel_async(rtlsdr_dev_t *dev) { dev->cancel = 1; return 0; }
