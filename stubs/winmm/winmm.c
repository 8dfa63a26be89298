/*
 * Stand-in for Windows' winmm.dll on machines without Windows: the four multimedia timer
 * functions that Task_Lib's Hi_Prec_Timer calls through DllImport("winmm.dll"). Mono finds it
 * as libwinmm.so beside the assembly. Build: gcc -shared -fPIC -pthread -o libwinmm.so winmm.c
 *
 * timeSetEvent starts a one-shot event: a thread of its own waits `delay` milliseconds, then
 * calls callback(id, 0, user, 0, 0). timeKillEvent stops an event that has not fired yet.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

typedef void (*timer_callback)(int id, int msg, intptr_t user, int dw1, int dw2);

struct timer_event {
    int id;
    int killed;
    int fired;
    struct timespec due;
    timer_callback callback;
    intptr_t user;
    struct timer_event *next;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t woken;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static struct timer_event *events;
static int last_id;

static void init_woken(void)
{
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&woken, &attr);
}

/* Called with the lock held. */
static void unlink_event(struct timer_event *ev)
{
    struct timer_event **p = &events;
    while (*p != ev)
        p = &(*p)->next;
    *p = ev->next;
}

static void *wait_and_fire(void *arg)
{
    struct timer_event *ev = arg;
    pthread_mutex_lock(&lock);
    while (!ev->killed && pthread_cond_timedwait(&woken, &lock, &ev->due) != ETIMEDOUT)
        ;
    if (!ev->killed) {
        ev->fired = 1;
        /* The callback runs unlocked, so it may set or kill events itself. */
        pthread_mutex_unlock(&lock);
        ev->callback(ev->id, 0, ev->user, 0, 0);
        pthread_mutex_lock(&lock);
    }
    unlink_event(ev);
    pthread_mutex_unlock(&lock);
    free(ev);
    return NULL;
}

int timeSetEvent(int delay, int resolution, timer_callback callback, intptr_t user, int eventType)
{
    pthread_t thread;
    pthread_attr_t attr;
    int id = 0;
    struct timer_event *ev = calloc(1, sizeof *ev);
    (void)resolution;
    (void)eventType;
    if (ev == NULL || callback == NULL || delay < 0) {
        free(ev);
        return 0;
    }
    pthread_once(&once, init_woken);
    clock_gettime(CLOCK_MONOTONIC, &ev->due);
    ev->due.tv_sec += delay / 1000;
    ev->due.tv_nsec += (long)(delay % 1000) * 1000000L;
    if (ev->due.tv_nsec >= 1000000000L) {
        ev->due.tv_sec++;
        ev->due.tv_nsec -= 1000000000L;
    }
    ev->callback = callback;
    ev->user = user;

    pthread_mutex_lock(&lock);
    if (++last_id <= 0)
        last_id = 1;
    ev->id = last_id;
    ev->next = events;
    events = ev;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    if (pthread_create(&thread, &attr, wait_and_fire, ev) == 0) {
        id = ev->id;
    } else {
        unlink_event(ev);
        free(ev);
    }
    pthread_attr_destroy(&attr);
    pthread_mutex_unlock(&lock);
    return id;
}

/* 0 when a pending event was stopped; 97 (TIMERR_NOCANDO) for an unknown or fired one. */
int timeKillEvent(int id)
{
    struct timer_event *ev;
    int result = 97;
    pthread_mutex_lock(&lock);
    for (ev = events; ev != NULL; ev = ev->next) {
        if (ev->id == id && !ev->fired && !ev->killed) {
            ev->killed = 1;
            result = 0;
            pthread_cond_broadcast(&woken);
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int timeBeginPeriod(int msec)
{
    (void)msec;
    return 0;
}

int timeEndPeriod(int msec)
{
    (void)msec;
    return 0;
}
