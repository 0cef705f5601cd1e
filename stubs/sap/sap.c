/*
 * Stand-in for the native accessory-protocol client library libsap-client-stub-api.so.1, with the
 * entry points that 001_QuavilorSap/src/SapInterop.cs declares. It simulates remote accessory
 * devices on this machine. They are read, at every search, from the text file that the
 * SAP_PEERS_FILE environment variable names, one remote peer agent a line:
 *   device_name device_address app_name vendor_id transport profile_version features
 * transport is BT, BLE, TCP or USB; features is a comma list of socket, message,
 * device-certificate, registration-id, user-certificate, file-transfer and connect (the remote
 * app asks a provider agent for a service connection once that agent has found it). Lines that
 * start with # are skipped. Files sent to a peer are copied into SAP_REMOTE_DIR (a temporary
 * folder otherwise), and the remote app then offers each one back as an incoming file.
 * Callbacks run on the calling thread; file copies run on a thread of their own.
 */
#define _GNU_SOURCE
#include "sap.h"

#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MAX_REMOTES 64
#define SOCKET_CAPACITY 65536
#define CHUNK 16384
#define F(feature) (1u << (feature))
#define F_CONNECT F(7)

enum { AGENT, PEER, SOCKET, TRANSFER };
enum { PENDING, RUNNING, DONE };
enum { CLOSED = 0, CONNECTED = 1, REQUESTED = 2 };

typedef struct obj { struct obj *next; int kind, dead; } obj_t;

typedef struct {
    char device[64], address[64], app[64], vendor[32], version[16];
    int transport;
    unsigned features, id;
} remote_t;

typedef struct {
    obj_t o;
    char profile[256];
    int role, initialized;
    sap_service_connection_requested_cb req_cb; void *req_ud;
    sap_agent_data_received_cb data_cb; void *data_ud;
    sap_file_transfer_incoming_file_cb file_cb; void *file_ud;
} agent_t;

typedef struct {
    obj_t o;
    agent_t *agent;
    remote_t r;
    int listed;
    sap_service_connection_terminated_cb term_cb; void *term_ud;
} peer_t;

typedef struct {
    obj_t o;
    peer_t *peer;
    int state;
    sap_socket_data_received_cb data_cb; void *data_ud;
    sap_socket_ready_to_send_cb ready_cb; void *ready_ud;
} sock_t;

typedef struct {
    obj_t o;
    peer_t *peer;
    char src[4096], dst[4096];
    int incoming, state;
    volatile int cancel;
    sap_file_transfer_done_cb done_cb; void *done_ud;
    sap_file_transfer_progress_cb progress_cb; void *progress_ud;
} transfer_t;

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static pthread_cond_t callbacks_set = PTHREAD_COND_INITIALIZER;
static obj_t *objects;
static sap_device_status_changed_cb device_cb;
static void *device_ud;
static remote_t attached[MAX_REMOTES];
static int attached_count, transaction_id;
static const char *feature_names[] = {
    "", "socket", "message", "device-certificate", "registration-id", "user-certificate",
    "file-transfer", "connect"
};

#define LOCKED(expr) do { pthread_mutex_lock(&lock); expr; pthread_mutex_unlock(&lock); } while (0)

static void *lookup(void *handle, int kind)
{
    for (obj_t *o = objects; o; o = o->next)
        if (o == handle && o->kind == kind && !o->dead)
            return o;
    return NULL;
}

static void *create(size_t size, int kind)
{
    obj_t *o = calloc(1, size);
    o->kind = kind;
    o->next = objects;
    objects = o;
    return o;
}

/* Marks a handle dead; it is never freed, so a stale handle gives an error instead of a crash. */
static int destroy(void *handle, int kind)
{
    int result = SAP_RESULT_INVALID_ARGUMENTS;
    pthread_mutex_lock(&lock);
    obj_t *o = lookup(handle, kind);
    if (o) {
        o->dead = 1;
        result = SAP_RESULT_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

static unsigned long long hash(const char *a, const char *b)
{
    unsigned long long h = 1469598103934665603ULL;
    for (const char *s = a; *s; s++)
        h = (h ^ (unsigned char)*s) * 1099511628211ULL;
    h = (h ^ '/') * 1099511628211ULL;
    for (const char *s = b; *s; s++)
        h = (h ^ (unsigned char)*s) * 1099511628211ULL;
    return h;
}

/* Reads the peers file; *has_file tells whether there was one. */
static int read_remotes(remote_t *out, int *has_file)
{
    const char *path = getenv("SAP_PEERS_FILE");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[1024], transport[16], features[256];
    int n = 0;

    *has_file = f != NULL;
    while (f && n < MAX_REMOTES && fgets(line, sizeof line, f)) {
        remote_t *r = &out[n];
        features[0] = 0;
        if (line[0] == '#' || sscanf(line, "%63s %63s %63s %31s %15s %15s %255s", r->device, r->address,
                                     r->app, r->vendor, transport, r->version, features) < 6)
            continue;
        r->transport = !strcmp(transport, "BT") ? SAP_TRANSPORT_TYPE_BT
                     : !strcmp(transport, "BLE") ? SAP_TRANSPORT_TYPE_BLE
                     : !strcmp(transport, "TCP") ? SAP_TRANSPORT_TYPE_TCP
                     : !strcmp(transport, "USB") ? SAP_TRANSPORT_TYPE_USB : 0;
        if (!r->transport)
            continue;
        r->features = 0;
        for (char *t = strtok(features, ","); t; t = strtok(NULL, ","))
            for (unsigned i = 1; i < sizeof feature_names / sizeof *feature_names; i++)
                if (!strcmp(t, feature_names[i]))
                    r->features |= F(i);
        r->id = (unsigned)(hash(r->address, r->app) & 0x7fffffff);
        n++;
    }
    if (f)
        fclose(f);
    return n;
}

static int find_remote(const remote_t *rs, int n, unsigned id)
{
    for (int i = 0; i < n; i++)
        if (rs[i].id == id)
            return i;
    return -1;
}

/* Re-reads the file: is the peer still listed? Its data is refreshed when it is. */
static int still_listed(peer_t *p)
{
    remote_t rs[MAX_REMOTES];
    int has_file, n = read_remotes(rs, &has_file), i = find_remote(rs, n, p->r.id);
    if (i >= 0)
        p->r = rs[i];
    return i >= 0;
}

static int device_listed(const remote_t *rs, int n, const char *address)
{
    for (int i = 0; i < n; i++)
        if (!strcmp(rs[i].address, address))
            return 1;
    return 0;
}

/* Detaches devices that have no listed peer left, then attaches the newly listed ones. */
static void update_devices(const remote_t *rs, int n)
{
    for (int i = attached_count - 1; i >= 0; i--) {
        if (device_listed(rs, n, attached[i].address))
            continue;
        int transport = attached[i].transport;
        attached[i] = attached[--attached_count];
        if (device_cb)
            device_cb(SAP_DEVICE_DETACHED, transport, device_ud);
    }
    for (int i = 0; i < n; i++) {
        if (device_listed(attached, attached_count, rs[i].address))
            continue;
        attached[attached_count++] = rs[i];
        if (device_cb)
            device_cb(SAP_DEVICE_ATTACHED, rs[i].transport, device_ud);
    }
}

static peer_t *peer_for(agent_t *a, const remote_t *r)
{
    for (obj_t *o = objects; o; o = o->next) {
        peer_t *p = (peer_t *)o;
        if (o->kind == PEER && !o->dead && p->agent == a && p->r.id == r->id) {
            p->r = *r;
            return p;
        }
    }
    peer_t *p = create(sizeof *p, PEER);
    p->agent = a;
    p->r = *r;
    return p;
}

/* The live socket of a peer in the given state. */
static sock_t *socket_for(peer_t *p, int state)
{
    for (obj_t *o = objects; o; o = o->next)
        if (o->kind == SOCKET && !o->dead && ((sock_t *)o)->peer == p && ((sock_t *)o)->state == state)
            return (sock_t *)o;
    return NULL;
}

static char *copy_string(const char *s)
{
    return s ? strdup(s) : NULL;
}

int sap_agent_create(sap_agent_h *agent)
{
    if (!agent)
        return SAP_RESULT_INVALID_ARGUMENTS;
    LOCKED(*agent = create(sizeof(agent_t), AGENT));
    return SAP_RESULT_SUCCESS;
}

int sap_agent_destroy(sap_agent_h agent)
{
    return destroy(agent, AGENT);
}

int sap_agent_initialize(sap_agent_h agent, const char *profile_id, int role, sap_agent_initialized_cb cb, void *user_data)
{
    pthread_mutex_lock(&lock);
    agent_t *a = lookup(agent, AGENT);
    if (!a || !cb) {
        pthread_mutex_unlock(&lock);
        return SAP_RESULT_INVALID_ARGUMENTS;
    }
    int result = SAP_AGENT_INITIALIZED_RESULT_SUCCESS;
    if (!profile_id || !*profile_id || strlen(profile_id) >= sizeof a->profile ||
        (role != SAP_AGENT_ROLE_PROVIDER && role != SAP_AGENT_ROLE_CONSUMER))
        result = SAP_AGENT_INITIALIZED_RESULT_INVALID_ARGUMENTS;
    for (obj_t *o = objects; o && !result; o = o->next) {
        agent_t *b = (agent_t *)o;
        if (o->kind == AGENT && !o->dead && b != a && b->initialized && b->role == role && !strcmp(b->profile, profile_id))
            result = SAP_AGENT_INITIALIZED_RESULT_DUPLICATED;
    }
    if (!result) {
        strcpy(a->profile, profile_id);
        a->role = role;
        a->initialized = 1;
    }
    cb(a, result, user_data);
    pthread_mutex_unlock(&lock);
    return SAP_RESULT_SUCCESS;
}

int sap_agent_deinitialize(sap_agent_h agent, sap_agent_deinitialized_cb cb, void *user_data)
{
    pthread_mutex_lock(&lock);
    agent_t *a = lookup(agent, AGENT);
    if (a) {
        a->initialized = 0;
        if (cb)
            cb(a, SAP_AGENT_DEINITIALIZED_RESULT_SUCCESS, user_data);
    }
    pthread_mutex_unlock(&lock);
    return a ? SAP_RESULT_SUCCESS : SAP_RESULT_INVALID_ARGUMENTS;
}

/*
 * One search: device changes first, then every listed peer as available and found; with no
 * listed peer, one update without a peer that says why; then the peers listed before and gone
 * now as unavailable; last, the connection requests of the remote apps marked connect.
 */
int sap_agent_find_peer_agent(sap_agent_h agent, sap_peer_agent_updated_cb cb, void *user_data)
{
    remote_t rs[MAX_REMOTES];
    peer_t *found[MAX_REMOTES];
    int has_file, n;

    pthread_mutex_lock(&lock);
    agent_t *a = lookup(agent, AGENT);
    if (!a || !a->initialized || !cb) {
        pthread_mutex_unlock(&lock);
        return SAP_RESULT_INVALID_ARGUMENTS;
    }
    n = read_remotes(rs, &has_file);
    update_devices(rs, n);
    for (int i = 0; i < n; i++) {
        found[i] = peer_for(a, &rs[i]);
        found[i]->listed = 1;
        cb(found[i], SAP_PEER_AGENT_STATUS_AVAILABLE, SAP_PEER_AGENT_FOUND_RESULT_FOUND, user_data);
    }
    if (n == 0)
        cb(NULL, SAP_PEER_AGENT_STATUS_UNAVAILABLE, has_file ? SAP_PEER_AGENT_FOUND_RESULT_NO_MORE_PEER_AGENTS
                                                             : SAP_PEER_AGENT_FOUND_RESULT_DEVICE_NOT_CONNECTED, user_data);
    for (obj_t *o = objects; o; o = o->next) {
        peer_t *p = (peer_t *)o;
        if (o->kind != PEER || o->dead || p->agent != a || !p->listed || find_remote(rs, n, p->r.id) >= 0)
            continue;
        p->listed = 0;
        cb(p, SAP_PEER_AGENT_STATUS_UNAVAILABLE, SAP_PEER_AGENT_FOUND_RESULT_SERVICE_NOT_FOUND, user_data);
    }
    for (int i = 0; i < n; i++) {
        peer_t *p = found[i];
        if (p->o.dead || !(p->r.features & F_CONNECT) || a->role != SAP_AGENT_ROLE_PROVIDER || !a->req_cb ||
            socket_for(p, CONNECTED) || socket_for(p, REQUESTED))
            continue;
        sock_t *s = create(sizeof *s, SOCKET);
        s->peer = p;
        s->state = REQUESTED;
        a->req_cb(p, s, SAP_CONNECTION_SUCCESS, a->req_ud);
    }
    pthread_mutex_unlock(&lock);
    return SAP_RESULT_SUCCESS;
}

int sap_agent_request_service_connection(sap_agent_h agent, sap_peer_agent_h peer, sap_service_connection_established_cb cb, void *user_data)
{
    pthread_mutex_lock(&lock);
    agent_t *a = lookup(agent, AGENT);
    peer_t *p = lookup(peer, PEER);
    if (!a || !p || p->agent != a || !cb) {
        pthread_mutex_unlock(&lock);
        return SAP_RESULT_INVALID_ARGUMENTS;
    }
    sock_t *s = socket_for(p, CONNECTED);
    if (!still_listed(p))
        cb(p, NULL, SAP_CONNECTION_FAILURE_DEVICE_UNREACHABLE, user_data);
    else if (!(p->r.features & F(SAP_FEATURE_SOCKET)))
        cb(p, NULL, SAP_CONNECTION_FAILURE_PEERAGENT_REJECTED, user_data);
    else if (s)
        cb(p, s, SAP_CONNECTION_ALREADY_EXIST, user_data);
    else {
        s = create(sizeof *s, SOCKET);
        s->peer = p;
        s->state = CONNECTED;
        cb(p, s, SAP_CONNECTION_SUCCESS, user_data);
    }
    pthread_mutex_unlock(&lock);
    return SAP_RESULT_SUCCESS;
}

#define SETTER(name, kind, type, field, cb_type)                          \
    int name(void *handle, cb_type cb, void *user_data)                   \
    {                                                                     \
        int result = SAP_RESULT_INVALID_ARGUMENTS;                        \
        pthread_mutex_lock(&lock);                                        \
        type *x = lookup(handle, kind);                                   \
        if (x) {                                                          \
            x->field##_cb = cb;                                           \
            x->field##_ud = user_data;                                    \
            result = SAP_RESULT_SUCCESS;                                  \
            pthread_cond_broadcast(&callbacks_set);                       \
        }                                                                 \
        pthread_mutex_unlock(&lock);                                      \
        return result;                                                    \
    }

SETTER(sap_agent_set_service_connection_requested_cb, AGENT, agent_t, req, sap_service_connection_requested_cb)
SETTER(sap_agent_set_data_received_cb, AGENT, agent_t, data, sap_agent_data_received_cb)
SETTER(sap_file_transfer_set_incoming_file_cb, AGENT, agent_t, file, sap_file_transfer_incoming_file_cb)
SETTER(sap_peer_agent_set_service_connection_terminated_cb, PEER, peer_t, term, sap_service_connection_terminated_cb)
SETTER(sap_socket_set_data_received_cb, SOCKET, sock_t, data, sap_socket_data_received_cb)
SETTER(sap_socket_set_ready_to_send_cb, SOCKET, sock_t, ready, sap_socket_ready_to_send_cb)
SETTER(sap_file_transfer_set_progress_cb, TRANSFER, transfer_t, progress, sap_file_transfer_progress_cb)
SETTER(sap_file_transfer_set_done_cb, TRANSFER, transfer_t, done, sap_file_transfer_done_cb)

int sap_set_device_status_changed_cb(sap_device_status_changed_cb cb, void *user_data)
{
    LOCKED(device_cb = cb; device_ud = user_data);
    return SAP_RESULT_SUCCESS;
}

int sap_peer_agent_destroy(sap_peer_agent_h peer)
{
    return destroy(peer, PEER);
}

int sap_peer_agent_get_peer_agent_id(sap_peer_agent_h peer, unsigned int *id)
{
    int result = SAP_RESULT_INVALID_ARGUMENTS;
    pthread_mutex_lock(&lock);
    peer_t *p = lookup(peer, PEER);
    if (p && id) {
        *id = p->r.id;
        result = SAP_RESULT_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

#define STRING_GETTER(name, field)                                        \
    int name(sap_peer_agent_h peer, char **value)                         \
    {                                                                     \
        int result = SAP_RESULT_INVALID_ARGUMENTS;                        \
        pthread_mutex_lock(&lock);                                        \
        peer_t *p = lookup(peer, PEER);                                   \
        if (p && value) {                                                 \
            *value = copy_string(p->r.field);                             \
            result = SAP_RESULT_SUCCESS;                                  \
        }                                                                 \
        pthread_mutex_unlock(&lock);                                      \
        return result;                                                    \
    }

STRING_GETTER(sap_peer_agent_get_profile_version, version)
STRING_GETTER(sap_peer_agent_get_app_name, app)
STRING_GETTER(sap_peer_agent_get_device_name, device)
STRING_GETTER(sap_peer_agent_get_device_address, address)
STRING_GETTER(sap_peer_agent_get_device_vendor_id, vendor)

int sap_peer_agent_get_transport_type(sap_peer_agent_h peer, int *transport)
{
    int result = SAP_RESULT_INVALID_ARGUMENTS;
    pthread_mutex_lock(&lock);
    peer_t *p = lookup(peer, PEER);
    if (p && transport) {
        *transport = p->r.transport;
        result = SAP_RESULT_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int sap_peer_agent_is_feature_enabled(sap_peer_agent_h peer, int feature)
{
    int enabled;
    pthread_mutex_lock(&lock);
    peer_t *p = lookup(peer, PEER);
    enabled = p && feature >= SAP_FEATURE_SOCKET && feature <= SAP_FEATURE_FILE_TRANSFER && (p->r.features & F(feature));
    pthread_mutex_unlock(&lock);
    return enabled;
}

/* Accepts or rejects the connection that the remote app requested. */
static int answer_request(sap_peer_agent_h peer, int accept)
{
    int result = SAP_RESULT_INVALID_ARGUMENTS;
    pthread_mutex_lock(&lock);
    peer_t *p = lookup(peer, PEER);
    sock_t *s = p ? socket_for(p, REQUESTED) : NULL;
    if (s) {
        s->state = accept ? CONNECTED : CLOSED;
        s->o.dead = !accept;
        result = SAP_RESULT_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int sap_peer_agent_accept_service_connection(sap_peer_agent_h peer)
{
    return answer_request(peer, 1);
}

int sap_peer_agent_reject_service_connection(sap_peer_agent_h peer)
{
    return answer_request(peer, 0);
}

int sap_peer_agent_terminate_service_connection(sap_peer_agent_h peer)
{
    int result = SAP_RESULT_INVALID_ARGUMENTS;
    pthread_mutex_lock(&lock);
    peer_t *p = lookup(peer, PEER);
    sock_t *s = p ? socket_for(p, CONNECTED) : NULL;
    if (s) {
        s->state = CLOSED;
        result = SAP_RESULT_SUCCESS;
        if (p->term_cb)
            p->term_cb(p, s, SAP_CONNECTION_TERMINATED_REASON_PEER_DISCONNECTED, p->term_ud);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* The token's signature is a hash of the peer's device address and app name. */
int sap_peer_agent_request_auth_info(sap_peer_agent_h peer, sap_peer_agent_auth_info_received_cb cb, void *user_data)
{
    char signature[17];
    sap_auth_token_s token = { SAP_CERTIFICATE_TYPE_NONE, NULL };
    int status = SAP_AUTHENTICATION_FAILURE_PEER_AGENT_NOT_SUPPORTED;

    pthread_mutex_lock(&lock);
    peer_t *p = lookup(peer, PEER);
    if (!p || !cb) {
        pthread_mutex_unlock(&lock);
        return SAP_RESULT_INVALID_ARGUMENTS;
    }
    for (int f = SAP_FEATURE_AUTH_DEVICE_CERTIFICATE; f <= SAP_FEATURE_AUTH_USER_CERTIFICATE && status; f++) {
        if (!(p->r.features & F(f)))
            continue;
        snprintf(signature, sizeof signature, "%016llx", hash(p->r.address, p->r.app));
        token.type = f - SAP_FEATURE_AUTH_DEVICE_CERTIFICATE + SAP_CERTIFICATE_TYPE_DEVICE;
        token.signature = signature;
        status = SAP_AUTHENTICATION_SUCCESS;
    }
    cb(p, status, &token, user_data);
    pthread_mutex_unlock(&lock);
    return SAP_RESULT_SUCCESS;
}

/* The remote app echoes the message to the sending agent, then the delivery is reported. */
int sap_peer_agent_send_data(sap_peer_agent_h peer, void *buffer, unsigned int length, int encrypted,
                             sap_peer_agent_data_delivery_status_cb cb, void *user_data)
{
    (void)encrypted;
    pthread_mutex_lock(&lock);
    peer_t *p = lookup(peer, PEER);
    if (!p) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    int id = ++transaction_id, status = SAP_CONNECTIONLESS_TRANSFER_SUCCESS;
    if (!buffer || !length)
        status = SAP_CONNECTIONLESS_TRANSFER_INVALID_DATA;
    else if (!still_listed(p))
        status = SAP_CONNECTIONLESS_TRANSFER_PEER_APP_ERROR;
    else if (p->agent->data_cb) {
        void *echo = malloc(length);
        memcpy(echo, buffer, length);
        p->agent->data_cb(p, length, echo, p->agent->data_ud);
        free(echo);
    }
    if (cb)
        cb(p, id, status, user_data);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* The remote app echoes the bytes on the same channel, then reports the space left. */
static int socket_send(sap_socket_h socket, unsigned short channel_id, unsigned int length, void *buffer)
{
    int result = SAP_SOCKET_RESULT_SUCCESS;
    pthread_mutex_lock(&lock);
    sock_t *s = lookup(socket, SOCKET);
    if (!s || s->state != CONNECTED)
        result = SAP_SOCKET_RESULT_INVALID_SERVICE_CONNECTION;
    else if (!buffer)
        result = SAP_SOCKET_RESULT_INVALID_ARGUMENTS;
    else if (!length)
        result = SAP_SOCKET_RESULT_CONTAINS_NO_DATA;
    else if (length > SOCKET_CAPACITY)
        result = SAP_SOCKET_RESULT_BUFFER_FULL;
    else {
        void *echo = malloc(length);
        memcpy(echo, buffer, length);
        if (s->data_cb)
            s->data_cb(s, channel_id, length, echo, s->data_ud);
        free(echo);
        if (s->ready_cb && s->state == CONNECTED)
            s->ready_cb(s, channel_id, SOCKET_CAPACITY, s->ready_ud);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int sap_socket_send_data(sap_socket_h socket, unsigned short channel_id, unsigned int length, void *buffer)
{
    return socket_send(socket, channel_id, length, buffer);
}

int sap_socket_send_secure_data(sap_socket_h socket, unsigned short channel_id, unsigned int length, void *buffer)
{
    return socket_send(socket, channel_id, length, buffer);
}

int sap_socket_destroy(sap_socket_h socket)
{
    return destroy(socket, SOCKET);
}

static const char *base_name(const char *path)
{
    const char *slash = strrchr(path, '/');
    return slash ? slash + 1 : path;
}

static const char *remote_dir(void)
{
    static char made[64];
    const char *dir = getenv("SAP_REMOTE_DIR");
    if (dir && *dir) {
        mkdir(dir, 0755);
        return dir;
    }
    if (!made[0]) {
        strcpy(made, "/tmp/sap-remote-XXXXXX");
        if (!mkdtemp(made))
            strcpy(made, "/tmp");
    }
    return made;
}

static void *copy_file(void *arg);

static int start_copy(transfer_t *t)
{
    pthread_t thread;
    t->state = RUNNING;
    if (pthread_create(&thread, NULL, copy_file, t))
        return SAP_RESULT_FAILURE;
    pthread_detach(thread);
    return SAP_RESULT_SUCCESS;
}

/* After a file has reached the remote device, the remote app offers it back. */
static void offer_back(peer_t *p, const char *path)
{
    pthread_mutex_lock(&lock);
    sap_file_transfer_incoming_file_cb cb = p->o.dead ? NULL : p->agent->file_cb;
    void *user_data = p->agent->file_ud;
    transfer_t *t = create(sizeof *t, TRANSFER);
    t->peer = p;
    t->incoming = 1;
    snprintf(t->src, sizeof t->src, "%s", path);
    pthread_mutex_unlock(&lock);
    if (cb)
        cb(p, t, t->src, user_data);
}

/* Copies in chunks, reporting progress after each, until done, failed or cancelled. */
static void *copy_file(void *arg)
{
    transfer_t *t = arg;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 1;
    pthread_mutex_lock(&lock);
    while ((!t->done_cb || !t->progress_cb) && pthread_cond_timedwait(&callbacks_set, &lock, &until) != ETIMEDOUT)
        ;
    pthread_mutex_unlock(&lock);

    int result = SAP_FT_TRANSFER_SUCCESS;
    FILE *in = fopen(t->src, "rb");
    FILE *out = in ? fopen(t->dst, "wb") : NULL;
    if (!out)
        result = SAP_FT_TRANSFER_FAIL_FILE_IO;
    else {
        char buffer[CHUNK];
        size_t size, copied = 0, k;
        fseek(in, 0, SEEK_END);
        size = (size_t)ftell(in);
        rewind(in);
        while (!result && (k = fread(buffer, 1, sizeof buffer, in)) > 0) {
            if (fwrite(buffer, 1, k, out) != k)
                result = errno == ENOSPC ? SAP_FT_TRANSFER_FAIL_SPACE_NOT_AVAILABLE : SAP_FT_TRANSFER_FAIL_FILE_IO;
            copied += k;
            if (t->progress_cb)
                t->progress_cb(t, (unsigned short)(copied * 100 / size), t->progress_ud);
            usleep(2000);
            if (t->cancel)
                result = SAP_FT_TRANSFER_FAIL_PEER_CANCELLED;
        }
    }
    if (in)
        fclose(in);
    if (out)
        fclose(out);
    if (out && result)
        unlink(t->dst);
    LOCKED(t->state = DONE);
    if (t->done_cb)
        t->done_cb(t, result, t->incoming ? t->dst : t->src, t->done_ud);
    if (!t->incoming && !result)
        offer_back(t->peer, t->dst);
    return NULL;
}

int sap_file_transfer_send(sap_peer_agent_h peer, const char *file_path, sap_file_transaction_h *ft)
{
    int result;
    pthread_mutex_lock(&lock);
    peer_t *p = lookup(peer, PEER);
    if (!p || !file_path || !ft)
        result = SAP_RESULT_INVALID_ARGUMENTS;
    else if (access(file_path, R_OK))
        result = SAP_RESULT_INVALID_FILE;
    else {
        transfer_t *t = create(sizeof *t, TRANSFER);
        t->peer = p;
        snprintf(t->src, sizeof t->src, "%s", file_path);
        snprintf(t->dst, sizeof t->dst, "%s/%s", remote_dir(), base_name(file_path));
        *ft = t;
        result = start_copy(t);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* file_path is the destination file, or a folder that receives the file under its own name. */
int sap_file_transfer_receive(sap_file_transaction_h ft, const char *file_path)
{
    struct stat st;
    int result = SAP_RESULT_INVALID_ARGUMENTS;
    pthread_mutex_lock(&lock);
    transfer_t *t = lookup(ft, TRANSFER);
    if (t && t->incoming && t->state == PENDING && file_path) {
        if (!stat(file_path, &st) && S_ISDIR(st.st_mode))
            snprintf(t->dst, sizeof t->dst, "%s/%s", file_path, base_name(t->src));
        else
            snprintf(t->dst, sizeof t->dst, "%s", file_path);
        result = start_copy(t);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Drops an offered file; the done callback reports it cancelled. */
int sap_file_transfer_reject(sap_file_transaction_h ft)
{
    pthread_mutex_lock(&lock);
    transfer_t *t = lookup(ft, TRANSFER);
    if (!t || !t->incoming || t->state != PENDING) {
        pthread_mutex_unlock(&lock);
        return SAP_RESULT_INVALID_ARGUMENTS;
    }
    t->state = DONE;
    pthread_mutex_unlock(&lock);
    if (t->done_cb)
        t->done_cb(t, SAP_FT_TRANSFER_FAIL_PEER_CANCELLED, t->src, t->done_ud);
    return SAP_RESULT_SUCCESS;
}

int sap_file_transfer_cancel(sap_file_transaction_h ft)
{
    pthread_mutex_lock(&lock);
    transfer_t *t = lookup(ft, TRANSFER);
    int state = t ? t->state : DONE;
    if (state == RUNNING)
        t->cancel = 1;
    pthread_mutex_unlock(&lock);
    if (state == PENDING)
        return sap_file_transfer_reject(ft);
    return state == RUNNING ? SAP_RESULT_SUCCESS : SAP_RESULT_FAILURE;
}

int sap_file_transfer_destroy(sap_file_transaction_h ft)
{
    return destroy(ft, TRANSFER);
}
