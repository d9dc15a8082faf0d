/* Stand-in for winmm.dll's wave-out device, the calls NAudio's WaveOut makes: it holds each buffer for its length in time. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define kInQueue 0x10
#define kWaveOutDone 0x3BD

typedef struct Header
{
	char *data;
	uint32_t bufferLength, bytesRecorded;
	uintptr_t user;
	uint32_t flags, loops;
	struct Header *next;
} Header;

typedef struct Device
{
	void (*callback)(struct Device *, uint32_t, uintptr_t, Header *, uintptr_t);
	uintptr_t instance;
	uint32_t bytesPerSecond;
	int64_t end;
	Header *queue;
} Device;

typedef struct Write
{
	Device *device;
	Header *header;
	struct timespec end;
} Write;

static pthread_mutex_t _lock = PTHREAD_MUTEX_INITIALIZER;
static uint32_t _volume = 0xFFFFFFFF;

static void giveBack(Device *device, Header *header)
{
	header->flags &= ~kInQueue;
	device->callback(device, kWaveOutDone, device->instance, header, 0);
}

static void *play(void *argument)
{
	Write *write = argument;
	Header **link, *found;
	while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &write->end, NULL));
	pthread_mutex_lock(&_lock);
	for (link = &write->device->queue; *link && *link != write->header; link = &(*link)->next);
	if ((found = *link))
	{
		*link = found->next;
	}
	pthread_mutex_unlock(&_lock);
	if (found)
	{
		giveBack(write->device, found);
	}
	free(write);
	return NULL;
}

int waveOutOpen(Device **handle, uintptr_t deviceId, const uint8_t *format, void *callback, uintptr_t instance, uint32_t flags)
{
	Device *device = calloc(1, sizeof *device);
	device->callback = callback;
	device->instance = instance;
	memcpy(&device->bytesPerSecond, format + 8, 4);
	*handle = device;
	return 0;
}

int waveOutPrepareHeader(Device *device, Header *header, uint32_t size)
{
	return 0;
}

int waveOutUnprepareHeader(Device *device, Header *header, uint32_t size)
{
	return 0;
}

int waveOutWrite(Device *device, Header *header, uint32_t size)
{
	Write *write = malloc(sizeof *write);
	pthread_t thread;
	struct timespec now;
	int64_t start;
	clock_gettime(CLOCK_MONOTONIC, &now);
	start = now.tv_sec * 1000000000LL + now.tv_nsec;
	pthread_mutex_lock(&_lock);
	header->flags |= kInQueue;
	header->next = device->queue;
	device->queue = header;
	device->end = (device->end > start ? device->end : start) + header->bufferLength * 1000000000LL / device->bytesPerSecond;
	*write = (Write){ device, header, { device->end / 1000000000LL, device->end % 1000000000LL } };
	pthread_mutex_unlock(&_lock);
	pthread_create(&thread, NULL, play, write);
	pthread_detach(thread);
	return 0;
}

int waveOutReset(Device *device)
{
	Header *header, *next;
	char thread[16] = "";
	pthread_getname_np(pthread_self(), thread, sizeof thread);
	pthread_mutex_lock(&_lock);
	header = device->queue;
	device->queue = NULL;
	device->end = 0;
	pthread_mutex_unlock(&_lock);
	/* at exit Mono's finalizer stops the device when the callback's delegate is already gone */
	for (; header && strcmp(thread, "Finalizer"); header = next)
	{
		next = header->next;
		giveBack(device, header);
	}
	return 0;
}

int waveOutSetVolume(Device *device, uint32_t volume)
{
	_volume = volume;
	return 0;
}

int waveOutGetVolume(Device *device, uint32_t *volume)
{
	*volume = _volume;
	return 0;
}

int waveOutClose(Device *device)
{
	return 0;
}
