/* Stand-in for the named-pipe part of Windows' kernel32 on Linux, so that WCF_NamedPipeEnhLib runs
 * under Mono: only the calls that NativeMethods declares. A pipe is a Unix stream socket in the
 * abstract namespace, named by the full pipe name; every WriteFile goes as one message (its length,
 * then its bytes). Security descriptors are accepted and not enforced, and there are no accounts to
 * impersonate. Built into libkernel32.so by kernel32.targets. */
#define _GNU_SOURCE
#include <errno.h>
#include <linux/sockios.h>
#include <poll.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef int BOOL;
/* Internal holds the call's Win32 result (PENDING while it runs), InternalHigh its byte count. */
typedef struct { uintptr_t Internal, InternalHigh; DWORD Offset, OffsetHigh; void *hEvent; } OVERLAPPED;
#define PENDING 997
#define INVALID_HANDLE ((void *)-1)

typedef struct pipe {
    struct pipe *next; /* the server handles, whose listening sockets later instances share */
    struct sockaddr_un addr;
    socklen_t addrlen;
    int listen, fd, msgmode, inmsg, hasread;
    uint32_t left; /* what the current message still holds */
    int op;        /* the pending call: 'c'onnect, 'r'ead, 'w'rite, or 0 */
    OVERLAPPED *ov;
    char *buf, *frame;
    size_t len, done;
} PIPE;

static __thread DWORD last_error;
static PIPE *servers;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static BOOL fail(DWORD error) { last_error = error; return 0; }
DWORD GetLastError(void) { return last_error; }

static int address(const uint16_t *name, PIPE *p)
{
    size_t n = 0;
    while (name[n]) n++;
    if (2 * n >= sizeof p->addr.sun_path) return 0;
    p->addr.sun_family = AF_UNIX;
    memcpy(p->addr.sun_path + 1, name, 2 * n);
    p->addrlen = offsetof(struct sockaddr_un, sun_path) + 1 + 2 * n;
    return 1;
}

void *CreateNamedPipeW(const uint16_t *name, DWORD openMode, DWORD pipeMode, DWORD maxInstances,
                       DWORD outBufSize, DWORD inBufSize, DWORD timeout, void *security)
{
    PIPE *p = calloc(1, sizeof *p), *q;
    p->listen = p->fd = -1;
    p->msgmode = (pipeMode & 2) != 0;
    if (!address(name, p)) {
        free(p);
        fail(123); /* ERROR_INVALID_NAME */
        return INVALID_HANDLE;
    }
    pthread_mutex_lock(&lock);
    for (q = servers; q && (q->addrlen != p->addrlen || memcmp(&q->addr, &p->addr, p->addrlen)); q = q->next);
    if (q)
        p->listen = dup(q->listen);
    else if ((p->listen = socket(AF_UNIX, SOCK_STREAM | SOCK_NONBLOCK, 0)) >= 0 &&
             (bind(p->listen, (struct sockaddr *)&p->addr, p->addrlen) || listen(p->listen, 16))) {
        close(p->listen);
        p->listen = -1;
    }
    if (p->listen >= 0) {
        p->next = servers;
        servers = p;
    }
    pthread_mutex_unlock(&lock);
    if (p->listen >= 0) return p;
    free(p);
    fail(5); /* ERROR_ACCESS_DENIED: the name is another process's */
    return INVALID_HANDLE;
}

void *CreateFileW(const uint16_t *name, DWORD access, DWORD share, void *security, DWORD creation,
                  DWORD flags, void *template)
{
    PIPE *p = calloc(1, sizeof *p);
    p->listen = -1;
    p->fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (address(name, p) && !connect(p->fd, (struct sockaddr *)&p->addr, p->addrlen)) return p;
    close(p->fd);
    free(p);
    fail(2); /* ERROR_FILE_NOT_FOUND */
    return INVALID_HANDLE;
}

BOOL SetNamedPipeHandleState(PIPE *p, DWORD *mode, DWORD *maxCollectionCount, DWORD *collectDataTimeout)
{
    if (mode) p->msgmode = (*mode & 2) != 0;
    return 1;
}

static void finish(PIPE *p, DWORD error, size_t count)
{
    p->ov->InternalHigh = count;
    p->ov->Internal = error;
    free(p->frame);
    p->frame = NULL;
    p->op = 0;
}

/* Takes the pending call as far as it goes without blocking. */
static void step(PIPE *p)
{
    ssize_t r = -1;
    uint32_t header;

    if (p->op == 'c') {
        if ((p->fd = accept(p->listen, NULL, NULL)) >= 0) finish(p, 0, 0);
        else if (errno != EAGAIN) finish(p, 5, 0);
    } else if (p->op == 'w') {
        while (p->done < p->len + 4 &&
               (r = send(p->fd, p->frame + p->done, p->len + 4 - p->done, MSG_DONTWAIT | MSG_NOSIGNAL)) > 0)
            p->done += r;
        if (p->done == p->len + 4) finish(p, 0, p->len);
        else if (errno != EAGAIN) finish(p, p->fd < 0 ? 233 : 232, 0); /* ERROR_NO_DATA: the reader is gone */
    } else if (p->op == 'r') {
        for (;;) {
            if (!p->inmsg) {
                if ((r = recv(p->fd, &header, 4, MSG_PEEK | MSG_DONTWAIT)) < 4) break;
                recv(p->fd, &header, 4, 0);
                p->left = header;
                p->inmsg = 1;
            }
            if (p->left && p->done < p->len) {
                r = recv(p->fd, p->buf + p->done, p->len - p->done < p->left ? p->len - p->done : p->left, MSG_DONTWAIT);
                if (r <= 0) break;
                p->done += r;
                p->left -= r;
            }
            p->inmsg = p->left > 0;
            if (!p->inmsg || p->done == p->len || (!p->msgmode && p->done)) {
                p->hasread |= p->done > 0;
                finish(p, p->inmsg && p->msgmode ? 234 : 0, p->done); /* ERROR_MORE_DATA */
                return;
            }
        }
        if (r == 0 || (r < 0 && errno != EAGAIN)) finish(p, p->fd < 0 ? 233 : 109, 0); /* ERROR_BROKEN_PIPE */
    }
}

static BOOL start(PIPE *p, int op, OVERLAPPED *o, char *buf, size_t len, DWORD *count)
{
    p->op = op;
    p->ov = o;
    p->buf = buf;
    p->len = len;
    p->done = 0;
    o->Internal = PENDING;
    o->InternalHigh = 0;
    step(p);
    if (count) *count = o->InternalHigh;
    return o->Internal ? fail(o->Internal) : 1;
}

BOOL ConnectNamedPipe(PIPE *p, OVERLAPPED *o)
{
    /* ERROR_PIPE_CONNECTED: a client came first */
    return p->fd >= 0 || start(p, 'c', o, NULL, 0, NULL) ? fail(535) : 0;
}

BOOL ReadFile(PIPE *p, char *buf, DWORD len, DWORD *count, OVERLAPPED *o)
{
    return start(p, 'r', o, buf, len, count);
}

BOOL WriteFile(PIPE *p, const char *buf, DWORD len, DWORD *count, OVERLAPPED *o)
{
    p->frame = malloc(len + 4);
    memcpy(p->frame, &len, 4);
    memcpy(p->frame + 4, buf, len);
    return start(p, 'w', o, NULL, len, count);
}

static long long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

BOOL GetOverlappedResultEx(PIPE *p, OVERLAPPED *o, DWORD *count, DWORD ms, BOOL alertable)
{
    long long end = now_ms() + ms, wait;
    struct pollfd f;

    while (step(p), o->Internal == PENDING) {
        wait = ms == 0xffffffff ? -1 : end - now_ms();
        if (ms != 0xffffffff && wait <= 0) return fail(258); /* WAIT_TIMEOUT */
        f.fd = p->op == 'c' ? p->listen : p->fd;
        f.events = p->op == 'w' ? POLLOUT : POLLIN;
        poll(&f, 1, (int)wait);
    }
    *count = o->InternalHigh;
    return o->Internal ? fail(o->Internal) : 1;
}

BOOL CancelIo(PIPE *p)
{
    if (p->op) finish(p, 995, 0); /* ERROR_OPERATION_ABORTED */
    return 1;
}

BOOL DisconnectNamedPipe(PIPE *p)
{
    if (p->fd < 0) return fail(233); /* ERROR_PIPE_NOT_CONNECTED */
    close(p->fd);
    p->fd = -1;
    p->inmsg = p->hasread = 0;
    p->left = 0;
    return 1;
}

BOOL FlushFileBuffers(PIPE *p)
{
    int queued;
    if (p->fd < 0) return fail(233);
    while (!ioctl(p->fd, SIOCOUTQ, &queued) && queued > 0) usleep(1000);
    return 1;
}

BOOL ImpersonateNamedPipeClient(PIPE *p)
{
    return p->fd >= 0 && p->hasread ? 1 : fail(1368); /* ERROR_CANNOT_IMPERSONATE */
}

BOOL RevertToSelf(void) { return 1; }

BOOL CloseHandle(PIPE *p)
{
    PIPE **q;
    pthread_mutex_lock(&lock);
    for (q = &servers; *q && *q != p; q = &(*q)->next);
    if (*q) *q = p->next;
    pthread_mutex_unlock(&lock);
    if (p->listen >= 0) close(p->listen);
    if (p->fd >= 0) close(p->fd);
    free(p->frame);
    free(p);
    return 1;
}
