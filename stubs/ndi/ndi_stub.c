/*
 * Stand-in for the NDI runtime (libndi.so), which is proprietary and served by no registry.
 * It exports the NDIlib_* functions that 002_AirlockInterop/src/NdiBindings.cs binds, with the
 * struct layouts declared there, so that senders, finders and receivers on one machine meet
 * across processes over 127.0.0.1:
 *   - a sender listens on a loopback TCP port and registers "<pid>-<port>" (holding its name)
 *     in the folder $NDI_STUB_DIR (default /tmp/airlock-ndi-stub);
 *   - a finder lists the registered senders whose process is alive;
 *   - a receiver looks its source up by name, connects, and queues every frame the sender sends;
 *     capture hands them out unchanged (no colour conversion, no compression).
 * Build: gcc -shared -fPIC -O2 -o libndi.so.6 ndi_stub.c -lpthread
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <errno.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <pthread.h>
#include <signal.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* ---- structs, as NdiBindings.cs declares them ---- */
typedef struct { int xres, yres, FourCC, frame_rate_N, frame_rate_D; float picture_aspect_ratio;
                 int frame_format_type; int64_t timecode; uint8_t *p_data; int line_stride_in_bytes;
                 char *p_metadata; int64_t timestamp; } video_frame_v2_t;
typedef struct { int sample_rate, no_channels, no_samples; int64_t timecode; int FourCC;
                 uint8_t *p_data; int channel_stride_in_bytes; char *p_metadata; int64_t timestamp; } audio_frame_v3_t;
typedef struct { int length; int64_t timecode; char *p_data; } metadata_frame_t;
typedef struct { bool show_local_sources; const char *p_groups; const char *p_extra_ips; } find_create_t;
typedef struct { const char *p_ndi_name; const char *p_url_address; } source_t;
typedef struct { source_t source_to_connect_to; int color_format; int bandwidth; bool allow_video_fields;
                 const char *p_ndi_recv_name; } recv_create_v3_t;
typedef struct { const char *p_ndi_name; const char *p_groups; bool clock_video; bool clock_audio; } send_create_t;

enum { FT_NONE = 0, FT_VIDEO = 1, FT_AUDIO = 2, FT_META = 3 };

/* ---- wire: one header, then data bytes, then metadata bytes (nul-terminated) ---- */
typedef struct { uint32_t magic; int32_t type; int32_t a[8]; int64_t timecode, timestamp;
                 uint32_t data_len, meta_len; } wire_t;
#define MAGIC 0x4E444953u
#define MAX_QUEUE 256

static const char *stub_dir(void)
{
    const char *d = getenv("NDI_STUB_DIR");
    return d && *d ? d : "/tmp/airlock-ndi-stub";
}

static int64_t now_100ns(void)
{
    struct timespec ts; clock_gettime(CLOCK_REALTIME, &ts);
    return (int64_t)ts.tv_sec * 10000000 + ts.tv_nsec / 100;
}

static int write_all(int fd, const void *p, size_t n)
{
    const uint8_t *b = p;
    while (n > 0) {
        ssize_t w = send(fd, b, n, MSG_NOSIGNAL);
        if (w < 0 && errno == EINTR) continue;
        if (w <= 0) return -1;
        b += w; n -= (size_t)w;
    }
    return 0;
}

static int read_all(int fd, void *p, size_t n)
{
    uint8_t *b = p;
    while (n > 0) {
        ssize_t r = recv(fd, b, n, 0);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) return -1;
        b += r; n -= (size_t)r;
    }
    return 0;
}

/* Registered senders: calls back with (name, port) for every live entry. */
typedef void (*source_cb)(const char *name, int port, void *ctx);
static void scan_sources(source_cb cb, void *ctx)
{
    DIR *d = opendir(stub_dir());
    if (!d) return;
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        int pid, port;
        if (sscanf(e->d_name, "%d-%d", &pid, &port) != 2) continue;
        char path[1024];
        snprintf(path, sizeof path, "%s/%s", stub_dir(), e->d_name);
        if (kill(pid, 0) != 0 && errno == ESRCH) { unlink(path); continue; }   /* owner is gone */
        FILE *f = fopen(path, "r");
        if (!f) continue;
        char name[512] = {0};
        size_t n = fread(name, 1, sizeof name - 1, f);
        fclose(f);
        name[n] = 0;
        cb(name, port, ctx);
    }
    closedir(d);
}

EXPORT bool NDIlib_initialize(void)
{
    mkdir(stub_dir(), 0777);
    return true;
}

EXPORT void NDIlib_destroy(void) {}

/* ---------------- sender ---------------- */
#define MAX_CLIENTS 32
typedef struct {
    int listen_fd, port;
    char reg_path[1024];
    pthread_t accept_thread;
    pthread_mutex_t lock;
    int clients[MAX_CLIENTS];
    int nclients;
} sender_t;

static void *accept_loop(void *arg)
{
    sender_t *s = arg;
    for (;;) {
        int fd = accept(s->listen_fd, NULL, NULL);
        if (fd < 0) { if (errno == EINTR) continue; break; }   /* listen socket shut down */
        int one = 1;
        setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
        pthread_mutex_lock(&s->lock);
        if (s->nclients < MAX_CLIENTS) s->clients[s->nclients++] = fd; else close(fd);
        pthread_mutex_unlock(&s->lock);
    }
    return NULL;
}

EXPORT void *NDIlib_send_create(const send_create_t *create)
{
    if (!create || !create->p_ndi_name) return NULL;
    NDIlib_initialize();
    sender_t *s = calloc(1, sizeof *s);
    s->listen_fd = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = 0 };
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    socklen_t al = sizeof a;
    if (s->listen_fd < 0 || bind(s->listen_fd, (struct sockaddr *)&a, sizeof a) != 0
        || listen(s->listen_fd, 8) != 0 || getsockname(s->listen_fd, (struct sockaddr *)&a, &al) != 0) {
        if (s->listen_fd >= 0) close(s->listen_fd);
        free(s);
        return NULL;
    }
    s->port = ntohs(a.sin_port);
    pthread_mutex_init(&s->lock, NULL);
    snprintf(s->reg_path, sizeof s->reg_path, "%s/%d-%d", stub_dir(), (int)getpid(), s->port);
    FILE *f = fopen(s->reg_path, "w");
    if (f) { fputs(create->p_ndi_name, f); fclose(f); }
    pthread_create(&s->accept_thread, NULL, accept_loop, s);
    return s;
}

/* Sends one message to every connected receiver; a receiver whose socket fails is dropped. */
static void broadcast(sender_t *s, wire_t *h, const void *data, const char *meta)
{
    h->magic = MAGIC;
    h->meta_len = meta ? (uint32_t)strlen(meta) + 1 : 0;
    pthread_mutex_lock(&s->lock);
    for (int i = 0; i < s->nclients; i++) {
        int fd = s->clients[i];
        if (write_all(fd, h, sizeof *h) != 0 || (h->data_len && write_all(fd, data, h->data_len) != 0)
            || (h->meta_len && write_all(fd, meta, h->meta_len) != 0)) {
            close(fd);
            s->clients[i--] = s->clients[--s->nclients];
        }
    }
    pthread_mutex_unlock(&s->lock);
}

EXPORT void NDIlib_send_send_video_v2(void *p, const video_frame_v2_t *v)
{
    if (!p || !v) return;
    /* UYVY is 2 bytes a pixel; the RGB(A/X) formats are 4. */
    int bpp = v->FourCC == 1498831189 ? 2 : 4;
    int stride = v->line_stride_in_bytes > 0 ? v->line_stride_in_bytes : v->xres * bpp;
    float par = v->picture_aspect_ratio;
    wire_t h = { .type = FT_VIDEO, .timecode = v->timecode,
                 .timestamp = v->timestamp ? v->timestamp : now_100ns(),
                 .data_len = v->p_data ? (uint32_t)(stride * v->yres) : 0 };
    h.a[0] = v->xres; h.a[1] = v->yres; h.a[2] = v->FourCC; h.a[3] = v->frame_rate_N;
    h.a[4] = v->frame_rate_D; memcpy(&h.a[5], &par, 4); h.a[6] = v->frame_format_type; h.a[7] = stride;
    broadcast(p, &h, v->p_data, v->p_metadata);
}

/* The frame is copied out before returning, so the async form behaves as the synchronous one. */
EXPORT void NDIlib_send_send_video_async_v2(void *p, const video_frame_v2_t *v) { NDIlib_send_send_video_v2(p, v); }

EXPORT void NDIlib_send_send_audio_v3(void *p, const audio_frame_v3_t *a)
{
    if (!p || !a) return;
    int stride = a->channel_stride_in_bytes > 0 ? a->channel_stride_in_bytes : a->no_samples * 4;
    wire_t h = { .type = FT_AUDIO, .timecode = a->timecode,
                 .timestamp = a->timestamp ? a->timestamp : now_100ns(),
                 .data_len = a->p_data ? (uint32_t)(stride * a->no_channels) : 0 };
    h.a[0] = a->sample_rate; h.a[1] = a->no_channels; h.a[2] = a->no_samples; h.a[3] = a->FourCC; h.a[4] = stride;
    broadcast(p, &h, a->p_data, a->p_metadata);
}

EXPORT void NDIlib_send_send_metadata(void *p, const metadata_frame_t *m)
{
    if (!p || !m || !m->p_data) return;
    wire_t h = { .type = FT_META, .timecode = m->timecode, .timestamp = now_100ns() };
    broadcast(p, &h, NULL, m->p_data);
}

EXPORT void NDIlib_send_destroy(void *p)
{
    sender_t *s = p;
    if (!s) return;
    unlink(s->reg_path);
    shutdown(s->listen_fd, SHUT_RDWR);
    close(s->listen_fd);
    pthread_join(s->accept_thread, NULL);
    for (int i = 0; i < s->nclients; i++) close(s->clients[i]);
    pthread_mutex_destroy(&s->lock);
    free(s);
}

/* ---------------- finder ---------------- */
typedef struct { source_t *list; uint32_t count, cap; char **strings; uint32_t nstrings; uint32_t last_count; } finder_t;

EXPORT void *NDIlib_find_create_v2(const find_create_t *create)
{
    (void)create;
    NDIlib_initialize();
    return calloc(1, sizeof(finder_t));
}

static void finder_clear(finder_t *f)
{
    for (uint32_t i = 0; i < f->nstrings; i++) free(f->strings[i]);
    free(f->strings); free(f->list);
    f->strings = NULL; f->list = NULL; f->count = f->cap = f->nstrings = 0;
}

static void finder_add(const char *name, int port, void *ctx)
{
    finder_t *f = ctx;
    if (f->count == f->cap) {
        f->cap = f->cap ? f->cap * 2 : 8;
        f->list = realloc(f->list, f->cap * sizeof *f->list);
        f->strings = realloc(f->strings, f->cap * 2 * sizeof *f->strings);
    }
    char url[64];
    snprintf(url, sizeof url, "127.0.0.1:%d", port);
    f->strings[f->nstrings++] = strdup(name);
    f->strings[f->nstrings++] = strdup(url);
    f->list[f->count].p_ndi_name = f->strings[f->nstrings - 2];
    f->list[f->count].p_url_address = f->strings[f->nstrings - 1];
    f->count++;
}

static void count_cb(const char *name, int port, void *ctx) { (void)name; (void)port; (*(uint32_t *)ctx)++; }

EXPORT const source_t *NDIlib_find_get_current_sources(void *p, uint32_t *no_sources)
{
    finder_t *f = p;
    if (!f) { if (no_sources) *no_sources = 0; return NULL; }
    finder_clear(f);
    scan_sources(finder_add, f);
    f->last_count = f->count;
    if (no_sources) *no_sources = f->count;
    return f->list;
}

/* True once the number of live senders differs from the last list handed out. */
EXPORT bool NDIlib_find_wait_for_sources(void *p, uint32_t timeout_ms)
{
    finder_t *f = p;
    if (!f) return false;
    for (uint32_t waited = 0;; waited += 20) {
        uint32_t n = 0;
        scan_sources(count_cb, &n);
        if (n != f->last_count) return true;
        if (waited >= timeout_ms) return false;
        usleep(20000);
    }
}

EXPORT void NDIlib_find_destroy(void *p)
{
    if (!p) return;
    finder_clear(p);
    free(p);
}

/* ---------------- receiver ---------------- */
typedef struct msg { wire_t h; uint8_t *data; char *meta; struct msg *next; } msg_t;
typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t cond;
    pthread_t thread;
    char *source;          /* name to connect to, NULL until known */
    int fd;                /* current connection or -1 */
    volatile int stop;
    msg_t *head, *tail;
    int queued;
} recv_t;

typedef struct { const char *want; int port; } lookup_t;
static void lookup_cb(const char *name, int port, void *ctx)
{
    lookup_t *l = ctx;
    if (l->port == 0 && strcmp(name, l->want) == 0) l->port = port;
}

static void *recv_loop(void *arg)
{
    recv_t *r = arg;
    while (!r->stop) {
        pthread_mutex_lock(&r->lock);
        char *want = r->source ? strdup(r->source) : NULL;
        pthread_mutex_unlock(&r->lock);
        lookup_t l = { want, 0 };
        if (want) scan_sources(lookup_cb, &l);
        free(want);
        if (l.port == 0) { usleep(50000); continue; }
        int fd = socket(AF_INET, SOCK_STREAM, 0);
        struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons((uint16_t)l.port) };
        a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
        if (connect(fd, (struct sockaddr *)&a, sizeof a) != 0) { close(fd); usleep(50000); continue; }
        pthread_mutex_lock(&r->lock);
        r->fd = fd;
        pthread_mutex_unlock(&r->lock);
        for (;;) {
            msg_t *m = calloc(1, sizeof *m);
            if (read_all(fd, &m->h, sizeof m->h) != 0 || m->h.magic != MAGIC) { free(m); break; }
            if (m->h.data_len) { m->data = malloc(m->h.data_len); if (read_all(fd, m->data, m->h.data_len) != 0) { free(m->data); free(m); break; } }
            if (m->h.meta_len) { m->meta = malloc(m->h.meta_len); if (read_all(fd, m->meta, m->h.meta_len) != 0) { free(m->data); free(m->meta); free(m); break; } m->meta[m->h.meta_len - 1] = 0; }
            pthread_mutex_lock(&r->lock);
            /* A receiver that is not captured keeps only the newest frames. */
            if (r->queued >= MAX_QUEUE) { msg_t *o = r->head; r->head = o->next; if (!r->head) r->tail = NULL; r->queued--; free(o->data); free(o->meta); free(o); }
            if (r->tail) r->tail->next = m; else r->head = m;
            r->tail = m; r->queued++;
            pthread_cond_signal(&r->cond);
            pthread_mutex_unlock(&r->lock);
        }
        pthread_mutex_lock(&r->lock);
        r->fd = -1;
        pthread_mutex_unlock(&r->lock);
        close(fd);
    }
    return NULL;
}

EXPORT void *NDIlib_recv_create_v3(const recv_create_v3_t *create)
{
    NDIlib_initialize();
    recv_t *r = calloc(1, sizeof *r);
    pthread_mutex_init(&r->lock, NULL);
    pthread_cond_init(&r->cond, NULL);
    r->fd = -1;
    if (create && create->source_to_connect_to.p_ndi_name) r->source = strdup(create->source_to_connect_to.p_ndi_name);
    pthread_create(&r->thread, NULL, recv_loop, r);
    return r;
}

EXPORT void NDIlib_recv_connect(void *p, const source_t *src)
{
    recv_t *r = p;
    if (!r) return;
    pthread_mutex_lock(&r->lock);
    free(r->source);
    r->source = src && src->p_ndi_name ? strdup(src->p_ndi_name) : NULL;
    if (r->fd >= 0) shutdown(r->fd, SHUT_RDWR);   /* the loop reconnects to the new name */
    pthread_mutex_unlock(&r->lock);
}

EXPORT int NDIlib_recv_capture_v3(void *p, video_frame_v2_t *v, audio_frame_v3_t *a, metadata_frame_t *md, uint32_t timeout_ms)
{
    recv_t *r = p;
    if (!r) return FT_NONE;
    struct timespec until; clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += timeout_ms / 1000;
    until.tv_nsec += (long)(timeout_ms % 1000) * 1000000;
    if (until.tv_nsec >= 1000000000) { until.tv_sec++; until.tv_nsec -= 1000000000; }
    pthread_mutex_lock(&r->lock);
    for (;;) {
        while (!r->head)
            if (pthread_cond_timedwait(&r->cond, &r->lock, &until) == ETIMEDOUT) { pthread_mutex_unlock(&r->lock); return FT_NONE; }
        msg_t *m = r->head;
        r->head = m->next; if (!r->head) r->tail = NULL; r->queued--;
        int t = m->h.type;
        /* A frame whose kind the caller did not ask for (NULL struct) is dropped. */
        if (t == FT_VIDEO && v) {
            v->xres = m->h.a[0]; v->yres = m->h.a[1]; v->FourCC = m->h.a[2]; v->frame_rate_N = m->h.a[3];
            v->frame_rate_D = m->h.a[4]; memcpy(&v->picture_aspect_ratio, &m->h.a[5], 4);
            v->frame_format_type = m->h.a[6]; v->line_stride_in_bytes = m->h.a[7];
            v->timecode = m->h.timecode; v->timestamp = m->h.timestamp; v->p_data = m->data; v->p_metadata = m->meta;
        } else if (t == FT_AUDIO && a) {
            a->sample_rate = m->h.a[0]; a->no_channels = m->h.a[1]; a->no_samples = m->h.a[2]; a->FourCC = m->h.a[3];
            a->channel_stride_in_bytes = m->h.a[4]; a->timecode = m->h.timecode; a->timestamp = m->h.timestamp;
            a->p_data = m->data; a->p_metadata = m->meta;
        } else if (t == FT_META && md) {
            md->length = (int)m->h.meta_len; md->timecode = m->h.timecode; md->p_data = m->meta;
            free(m->data);
        } else {
            free(m->data); free(m->meta); free(m);
            continue;
        }
        free(m);
        pthread_mutex_unlock(&r->lock);
        return t;
    }
}

EXPORT void NDIlib_recv_free_video_v2(void *p, const video_frame_v2_t *v) { (void)p; if (v) { free(v->p_data); free(v->p_metadata); } }
EXPORT void NDIlib_recv_free_audio_v3(void *p, const audio_frame_v3_t *a) { (void)p; if (a) { free(a->p_data); free(a->p_metadata); } }
EXPORT void NDIlib_recv_free_metadata(void *p, const metadata_frame_t *m) { (void)p; if (m) free(m->p_data); }

EXPORT void NDIlib_recv_destroy(void *p)
{
    recv_t *r = p;
    if (!r) return;
    r->stop = 1;
    pthread_mutex_lock(&r->lock);
    if (r->fd >= 0) shutdown(r->fd, SHUT_RDWR);
    pthread_mutex_unlock(&r->lock);
    pthread_join(r->thread, NULL);
    for (msg_t *m = r->head, *n; m; m = n) { n = m->next; free(m->data); free(m->meta); free(m); }
    free(r->source);
    pthread_cond_destroy(&r->cond);
    pthread_mutex_destroy(&r->lock);
    free(r);
}
