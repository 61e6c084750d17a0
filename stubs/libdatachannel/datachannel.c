/*
 * Stands in for libdatachannel (the native "datachannel" library), which no package source here
 * serves: only the rtc* functions FentaTec.Net.WebRtc calls (DataChannelPeer.Setup.cs,
 * DataChannelPeerFactory.cs), with their C signatures and structures.
 *
 * A peer connection binds one UDP socket on this machine. Its local description (an SDP naming the
 * connection's ICE user fragment) and its candidates (one host candidate for each IPv4 address of
 * this machine, at that socket's port) go to the other side through the program's own signalling.
 * Each side then sends checks to the other's candidates; the first check answered selects the pair,
 * the offerer opens its data channels over it, and messages travel as UDP datagrams, unordered and
 * unreliable, as the program's one "game" channel asks. A peer heard from for no 15 seconds fails.
 *
 * NO ENCRYPTION AND NO RELAY: unlike the real library there is no DTLS, no SCTP and no STUN or TURN.
 * Datagrams cross the network in the clear, ICE servers are not used, and a relay-only connection
 * gathers no candidate at all, so it never connects.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <fcntl.h>
#include <ifaddrs.h>
#include <linux/sockios.h>
#include <net/if.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/random.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define RTC_ERR_SUCCESS 0
#define RTC_ERR_INVALID -1
#define RTC_ERR_FAILURE -2
#define RTC_ERR_NOT_AVAIL -3
#define RTC_ERR_TOO_SMALL -4

enum { RTC_NEW, RTC_CONNECTING, RTC_CONNECTED, RTC_DISCONNECTED, RTC_FAILED, RTC_CLOSED };
enum { RTC_LOG_NONE, RTC_LOG_FATAL, RTC_LOG_ERROR, RTC_LOG_WARNING, RTC_LOG_INFO };

typedef void (*rtcLogCallbackFunc)(int level, const char *message);
typedef void (*rtcDescriptionCallbackFunc)(int pc, const char *sdp, const char *type, void *ptr);
typedef void (*rtcCandidateCallbackFunc)(int pc, const char *cand, const char *mid, void *ptr);
typedef void (*rtcStateChangeCallbackFunc)(int pc, int state, void *ptr);
typedef void (*rtcDataChannelCallbackFunc)(int pc, int dc, void *ptr);
typedef void (*rtcOpenCallbackFunc)(int id, void *ptr);
typedef void (*rtcClosedCallbackFunc)(int id, void *ptr);
typedef void (*rtcErrorCallbackFunc)(int id, const char *error, void *ptr);
typedef void (*rtcMessageCallbackFunc)(int id, const char *message, int size, void *ptr);

typedef struct {
    const char **iceServers;
    int iceServersCount;
    const char *proxyServer;
    const char *bindAddress;
    int certificateType;
    int iceTransportPolicy;
    bool enableIceTcp;
    bool enableIceUdpMux;
    bool disableAutoNegotiation;
    bool forceMediaTransport;
    uint16_t portRangeBegin;
    uint16_t portRangeEnd;
    int mtu;
    int maxMessageSize;
} rtcConfiguration;

typedef struct {
    int recvBufferSize;
    int sendBufferSize;
    int maxChunksOnQueue;
    int initialCongestionWindow;
    int maxBurst;
    int congestionControlModule;
    int delayedSackTimeMs;
    int minRetransmitTimeoutMs;
    int maxRetransmitTimeoutMs;
    int initialRetransmitTimeoutMs;
    int maxRetransmitAttempts;
    int heartbeatIntervalMs;
} rtcSctpSettings;

typedef struct {
    bool unordered;
    bool unreliable;
    unsigned int maxPacketLifeTime;
    unsigned int maxRetransmits;
} rtcReliability;

typedef struct {
    rtcReliability reliability;
    const char *protocol;
    bool negotiated;
    bool manualStream;
    uint16_t stream;
} rtcDataChannelInit;

/* The datagrams two peer connections exchange; the first byte says which. */
#define PACKET_CHECK 'C'    /* "C<to ufrag>:<from ufrag>": is this path up? */
#define PACKET_ANSWER 'R'   /* "R<to ufrag>:<from ufrag>": it is */
#define PACKET_OPEN 'O'     /* "O<stream:2><label>": the offerer opens a channel */
#define PACKET_ACK 'A'      /* "A<stream:2>": the channel is open on the other side */
#define PACKET_MESSAGE 'M'  /* "M<stream:2><message>" */
#define PACKET_CLOSE 'X'    /* "X<stream:2>": the channel was closed */
#define PACKET_BYE 'B'      /* "B": the peer connection was closed */
#define PACKET_ALIVE 'K'    /* "K": nothing else to say this second */

#define MAX_IDS 4096
#define MAX_CANDIDATES 16
#define MAX_PACKET 65536
#define CHECK_SECONDS 0.1
#define ALIVE_SECONDS 1.0
#define DISCONNECTED_SECONDS 5.0
#define FAILED_SECONDS 15.0
#define CONNECT_SECONDS 30.0

typedef enum { FREE, PEER, CHANNEL } Kind;

typedef struct {
    Kind kind;
    void *user;
    /* A peer connection. */
    int socket;
    int state;
    char ufrag[12], remoteUfrag[12];
    bool relayOnly, offerPending, answerPending, haveRemote, connected;
    int maxMessage;
    struct sockaddr_in candidates[MAX_CANDIDATES];
    int candidateCount;
    struct sockaddr_in selected;
    double remoteSince, lastCheck, lastSent, lastHeard;
    int nextStream;
    rtcDescriptionCallbackFunc onDescription;
    rtcCandidateCallbackFunc onCandidate;
    rtcStateChangeCallbackFunc onState;
    rtcDataChannelCallbackFunc onDataChannel;
    /* A data channel. */
    int pc;
    int stream;
    char label[64];
    bool open;
    double lastOpen;
    rtcOpenCallbackFunc onOpen;
    rtcClosedCallbackFunc onClosed;
    rtcErrorCallbackFunc onError;
    rtcMessageCallbackFunc onMessage;
} Entity;

static pthread_mutex_t lock;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static Entity entities[MAX_IDS];
static int wake[2] = {-1, -1};
static rtcLogCallbackFunc logCallback;
static int logLevel = RTC_LOG_NONE;
static rtcSctpSettings sctp;

static double Now(void) {
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (double)now.tv_sec + now.tv_nsec / 1e9;
}

static void Log(int level, const char *format, ...) {
    if (logCallback == NULL || level > logLevel)
        return;
    char line[256];
    va_list arguments;
    va_start(arguments, format);
    vsnprintf(line, sizeof line, format, arguments);
    va_end(arguments);
    logCallback(level, line);
}

static Entity *Get(int id, Kind kind) {
    return id > 0 && id < MAX_IDS && entities[id].kind == kind ? &entities[id] : NULL;
}

static int Take(Kind kind) {
    for (int id = 1; id < MAX_IDS; id++)
        if (entities[id].kind == FREE) {
            memset(&entities[id], 0, sizeof entities[id]);
            entities[id].kind = kind;
            entities[id].socket = -1;
            return id;
        }
    return RTC_ERR_FAILURE;
}

static void Wake(void) {
    char byte = 1;
    if (write(wake[1], &byte, 1) < 0) {
        /* A full pipe already wakes the worker. */
    }
}

static void Send(Entity *pc, const struct sockaddr_in *to, const void *data, size_t size) {
    sendto(pc->socket, data, size, 0, (const struct sockaddr *)to, sizeof *to);
    pc->lastSent = Now();
}

static void SendStream(Entity *pc, char type, int stream, const void *body, size_t size) {
    unsigned char packet[MAX_PACKET];
    packet[0] = (unsigned char)type;
    packet[1] = (unsigned char)(stream >> 8);
    packet[2] = (unsigned char)stream;
    if (size > 0)
        memcpy(packet + 3, body, size);
    Send(pc, &pc->selected, packet, size + 3);
}

static void SetState(int id, Entity *pc, int state) {
    if (pc->state == state)
        return;
    pc->state = state;
    if (pc->onState)
        pc->onState(id, state, pc->user);
}

static void Opened(int id, Entity *dc) {
    if (dc->open)
        return;
    dc->open = true;
    if (dc->onOpen)
        dc->onOpen(id, dc->user);
}

static void Closed(int id, Entity *dc) {
    if (!dc->open)
        return;
    dc->open = false;
    if (dc->onClosed)
        dc->onClosed(id, dc->user);
}

/* Leaves the peer connection in the given state and closes its channels: a failure is told
   before the channels close, a close by the other side after. */
static void EndPeer(int pcId, Entity *pc, int state) {
    pc->connected = false;
    if (state == RTC_FAILED)
        SetState(pcId, pc, state);
    for (int id = 1; id < MAX_IDS; id++)
        if (entities[id].kind == CHANNEL && entities[id].pc == pcId)
            Closed(id, &entities[id]);
    SetState(pcId, pc, state);
}

static void Text(const struct sockaddr_in *address, char *text, size_t size, const char *type) {
    char host[INET_ADDRSTRLEN];
    inet_ntop(AF_INET, &address->sin_addr, host, sizeof host);
    snprintf(text, size, "a=candidate:1 1 UDP %u %s %u typ %s", strcmp(type, "host") == 0 ? 2122317823u : 1845501695u,
             host, ntohs(address->sin_port), type);
}

/* Gives the local description and then one host candidate per IPv4 address of this machine. */
static void Describe(int id, Entity *pc, const char *type) {
    char sdp[512];
    snprintf(sdp, sizeof sdp,
             "v=0\r\no=- %d 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n"
             "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\n"
             "a=mid:0\r\na=ice-ufrag:%s\r\na=ice-pwd:%s\r\na=setup:%s\r\na=max-message-size:%d\r\n",
             id, pc->ufrag, pc->ufrag, strcmp(type, "offer") == 0 ? "actpass" : "active", pc->maxMessage);
    if (pc->onDescription)
        pc->onDescription(id, sdp, type, pc->user);
    if (pc->kind != PEER)
        return;
    if (pc->relayOnly) {
        Log(RTC_LOG_WARNING, "Relay only: this stand-in of libdatachannel has no TURN relay, so it gathers no candidate.");
        return;
    }
    struct sockaddr_in bound;
    socklen_t length = sizeof bound;
    getsockname(pc->socket, (struct sockaddr *)&bound, &length);
    struct ifaddrs *interfaces;
    if (getifaddrs(&interfaces) != 0)
        return;
    /* Other interfaces first, loopback last, as ICE prefers them. */
    for (int pass = 0; pass < 2; pass++)
        for (struct ifaddrs *i = interfaces; i != NULL; i = i->ifa_next) {
            if (i->ifa_addr == NULL || i->ifa_addr->sa_family != AF_INET || !(i->ifa_flags & IFF_UP)
                || ((i->ifa_flags & IFF_LOOPBACK) != 0) != (pass == 1))
                continue;
            struct sockaddr_in address = *(struct sockaddr_in *)i->ifa_addr;
            address.sin_port = bound.sin_port;
            char candidate[160];
            Text(&address, candidate, sizeof candidate, "host");
            if (pc->onCandidate && pc->kind == PEER)
                pc->onCandidate(id, candidate, "0", pc->user);
        }
    freeifaddrs(interfaces);
}

static bool Same(const struct sockaddr_in *a, const struct sockaddr_in *b) {
    return a->sin_addr.s_addr == b->sin_addr.s_addr && a->sin_port == b->sin_port;
}

static void Select(int id, Entity *pc, const struct sockaddr_in *from) {
    if (pc->connected)
        return;
    pc->selected = *from;
    pc->connected = true;
    pc->lastHeard = Now();
    Log(RTC_LOG_INFO, "Peer connection %d reached its peer.", id);
    SetState(id, pc, RTC_CONNECTED);
}

static void Receive(int pcId, Entity *pc) {
    unsigned char packet[MAX_PACKET];
    struct sockaddr_in from;
    socklen_t length = sizeof from;
    ssize_t size;
    while (pc->kind == PEER && (size = recvfrom(pc->socket, packet, sizeof packet, MSG_DONTWAIT, (struct sockaddr *)&from, &length)) > 0) {
        char type = (char)packet[0];
        if (type == PACKET_CHECK || type == PACKET_ANSWER) {
            /* The ufrags say the check is between these two connections and no others. */
            char words[64] = {0}, expected[40];
            memcpy(words, packet + 1, (size_t)size - 1 < sizeof words - 1 ? (size_t)size - 1 : sizeof words - 1);
            snprintf(expected, sizeof expected, "%s:%s", pc->ufrag, pc->remoteUfrag);
            if (!pc->haveRemote || strcmp(words, expected) != 0)
                continue;
            if (type == PACKET_CHECK) {
                char answer[40];
                int written = snprintf(answer, sizeof answer, "%c%s:%s", PACKET_ANSWER, pc->remoteUfrag, pc->ufrag);
                Send(pc, &from, answer, (size_t)written);
            }
            Select(pcId, pc, &from);
            if (Same(&from, &pc->selected))
                pc->lastHeard = Now();
            continue;
        }
        if (!pc->connected || !Same(&from, &pc->selected))
            continue;
        pc->lastHeard = Now();
        if (pc->state == RTC_DISCONNECTED)
            SetState(pcId, pc, RTC_CONNECTED);
        if (type == PACKET_BYE) {
            EndPeer(pcId, pc, RTC_CLOSED);
            return;
        }
        if (size < 3 || (type != PACKET_OPEN && type != PACKET_ACK && type != PACKET_MESSAGE && type != PACKET_CLOSE))
            continue;
        int stream = packet[1] << 8 | packet[2];
        int channel = 0;
        for (int id = 1; id < MAX_IDS && channel == 0; id++)
            if (entities[id].kind == CHANNEL && entities[id].pc == pcId && entities[id].stream == stream)
                channel = id;
        if (type == PACKET_OPEN) {
            if (channel == 0) {
                /* The other side opened a channel: it is announced, then opened. */
                if ((channel = Take(CHANNEL)) < 0)
                    continue;
                Entity *dc = &entities[channel];
                dc->pc = pcId;
                dc->stream = stream;
                snprintf(dc->label, sizeof dc->label, "%.*s", (int)size - 3, (const char *)packet + 3);
                if (pc->onDataChannel)
                    pc->onDataChannel(pcId, channel, pc->user);
                if (entities[channel].kind == CHANNEL)
                    Opened(channel, &entities[channel]);
            }
            if (pc->kind == PEER)
                SendStream(pc, PACKET_ACK, stream, NULL, 0);
        } else if (channel != 0 && type == PACKET_ACK) {
            Opened(channel, &entities[channel]);
        } else if (channel != 0 && type == PACKET_MESSAGE && entities[channel].open) {
            if (entities[channel].onMessage)
                entities[channel].onMessage(channel, (const char *)packet + 3, (int)size - 3, entities[channel].user);
        } else if (channel != 0 && type == PACKET_CLOSE) {
            Closed(channel, &entities[channel]);
        }
    }
}

/* Checks, channel openings, keep-alives and timeouts that are due. */
static void Tick(int pcId, Entity *pc, double now) {
    if (pc->offerPending || pc->answerPending) {
        const char *type = pc->offerPending ? "offer" : "answer";
        pc->offerPending = pc->answerPending = false;
        Describe(pcId, pc, type);
        if (pc->kind != PEER)
            return;
    }
    if (!pc->haveRemote || pc->state == RTC_FAILED || pc->state == RTC_CLOSED)
        return;
    if (!pc->connected) {
        if (now - pc->remoteSince > CONNECT_SECONDS) {
            Log(RTC_LOG_WARNING, "Peer connection %d found no path to its peer.", pcId);
            EndPeer(pcId, pc, RTC_FAILED);
        } else if (now - pc->lastCheck >= CHECK_SECONDS) {
            pc->lastCheck = now;
            char check[40];
            int written = snprintf(check, sizeof check, "%c%s:%s", PACKET_CHECK, pc->remoteUfrag, pc->ufrag);
            for (int i = 0; i < pc->candidateCount; i++)
                Send(pc, &pc->candidates[i], check, (size_t)written);
        }
        return;
    }
    if (now - pc->lastHeard > FAILED_SECONDS) {
        Log(RTC_LOG_WARNING, "Peer connection %d heard nothing from its peer for %.0f s.", pcId, FAILED_SECONDS);
        EndPeer(pcId, pc, RTC_FAILED);
        return;
    }
    if (now - pc->lastHeard > DISCONNECTED_SECONDS)
        SetState(pcId, pc, RTC_DISCONNECTED);
    for (int id = 1; id < MAX_IDS; id++) {
        Entity *dc = &entities[id];
        /* The offerer's channels are announced until the other side says they are open. */
        if (dc->kind == CHANNEL && dc->pc == pcId && !dc->open && dc->stream % 2 == 0 && now - dc->lastOpen >= CHECK_SECONDS) {
            dc->lastOpen = now;
            SendStream(pc, PACKET_OPEN, dc->stream, dc->label, strlen(dc->label));
        }
    }
    if (now - pc->lastSent >= ALIVE_SECONDS) {
        char alive = PACKET_ALIVE;
        Send(pc, &pc->selected, &alive, 1);
    }
}

static void *Work(void *unused) {
    (void)unused;
    struct pollfd polled[MAX_IDS + 1];
    int owners[MAX_IDS + 1];
    for (;;) {
        pthread_mutex_lock(&lock);
        int count = 0;
        polled[count++] = (struct pollfd){.fd = wake[0], .events = POLLIN};
        for (int id = 1; id < MAX_IDS; id++)
            if (entities[id].kind == PEER) {
                owners[count] = id;
                polled[count++] = (struct pollfd){.fd = entities[id].socket, .events = POLLIN};
            }
        pthread_mutex_unlock(&lock);

        poll(polled, (nfds_t)count, 20);

        pthread_mutex_lock(&lock);
        if (polled[0].revents & POLLIN) {
            char drained[64];
            while (read(wake[0], drained, sizeof drained) == (ssize_t)sizeof drained) {
            }
        }
        for (int i = 1; i < count; i++) {
            Entity *pc = &entities[owners[i]];
            if (pc->kind == PEER && pc->socket == polled[i].fd && (polled[i].revents & POLLIN))
                Receive(owners[i], pc);
        }
        double now = Now();
        for (int id = 1; id < MAX_IDS; id++)
            if (entities[id].kind == PEER)
                Tick(id, &entities[id], now);
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

static void Start(void) {
    pthread_mutexattr_t recursive;
    pthread_mutexattr_init(&recursive);
    pthread_mutexattr_settype(&recursive, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&lock, &recursive);
    if (pipe(wake) == 0) {
        fcntl(wake[0], F_SETFL, O_NONBLOCK);
        fcntl(wake[1], F_SETFL, O_NONBLOCK);
    }
    pthread_t worker;
    pthread_create(&worker, NULL, Work, NULL);
    pthread_detach(worker);
}

void rtcInitLogger(int level, rtcLogCallbackFunc callback) {
    pthread_once(&once, Start);
    pthread_mutex_lock(&lock);
    logLevel = level;
    logCallback = callback;
    pthread_mutex_unlock(&lock);
}

int rtcSetSctpSettings(const rtcSctpSettings *settings) {
    pthread_once(&once, Start);
    pthread_mutex_lock(&lock);
    sctp = settings ? *settings : (rtcSctpSettings){0};
    pthread_mutex_unlock(&lock);
    return RTC_ERR_SUCCESS;
}

int rtcCreatePeerConnection(const rtcConfiguration *config) {
    if (config == NULL)
        return RTC_ERR_INVALID;
    pthread_once(&once, Start);
    int fd = socket(AF_INET, SOCK_DGRAM, 0);
    if (fd < 0)
        return RTC_ERR_FAILURE;
    struct sockaddr_in bound = {.sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_ANY)};
    if (config->bindAddress != NULL && inet_pton(AF_INET, config->bindAddress, &bound.sin_addr) != 1) {
        close(fd);
        return RTC_ERR_INVALID;
    }
    /* A port in the range asked for, else any. */
    int first = config->portRangeBegin, last = config->portRangeEnd >= first ? config->portRangeEnd : first;
    int result = -1;
    for (int port = first; port <= last && result != 0; port++) {
        bound.sin_port = htons((uint16_t)port);
        result = bind(fd, (struct sockaddr *)&bound, sizeof bound);
    }
    if (result != 0) {
        close(fd);
        return RTC_ERR_FAILURE;
    }
    pthread_mutex_lock(&lock);
    if (sctp.sendBufferSize > 0)
        setsockopt(fd, SOL_SOCKET, SO_SNDBUF, &sctp.sendBufferSize, sizeof sctp.sendBufferSize);
    if (sctp.recvBufferSize > 0)
        setsockopt(fd, SOL_SOCKET, SO_RCVBUF, &sctp.recvBufferSize, sizeof sctp.recvBufferSize);
    int id = Take(PEER);
    if (id < 0) {
        pthread_mutex_unlock(&lock);
        close(fd);
        return id;
    }
    Entity *pc = &entities[id];
    pc->socket = fd;
    pc->state = RTC_NEW;
    pc->relayOnly = config->iceTransportPolicy == 1;
    pc->maxMessage = config->maxMessageSize > 0 ? config->maxMessageSize : 65536;
    unsigned char random[8];
    if (getrandom(random, sizeof random, 0) != (ssize_t)sizeof random)
        memset(random, id, sizeof random);
    for (int i = 0; i < 8; i++)
        pc->ufrag[i] = "abcdefghijklmnopqrstuvwxyz0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ+/"[random[i] % 64];
    pthread_mutex_unlock(&lock);
    return id;
}

int rtcDeletePeerConnection(int pc) {
    pthread_mutex_lock(&lock);
    Entity *peer = Get(pc, PEER);
    if (peer == NULL) {
        pthread_mutex_unlock(&lock);
        return RTC_ERR_INVALID;
    }
    if (peer->connected) {
        char bye = PACKET_BYE;
        Send(peer, &peer->selected, &bye, 1);
    }
    for (int id = 1; id < MAX_IDS; id++)
        if (entities[id].kind == CHANNEL && entities[id].pc == pc)
            entities[id].kind = FREE;
    close(peer->socket);
    peer->kind = FREE;
    pthread_mutex_unlock(&lock);
    Wake();
    return RTC_ERR_SUCCESS;
}

void rtcSetUserPointer(int id, void *ptr) {
    pthread_mutex_lock(&lock);
    if (id > 0 && id < MAX_IDS && entities[id].kind != FREE)
        entities[id].user = ptr;
    pthread_mutex_unlock(&lock);
}

/* Sets one callback of a peer connection or a data channel under the lock. */
#define SET_CALLBACK(kind, field, id, callback)          \
    do {                                                 \
        pthread_mutex_lock(&lock);                       \
        Entity *entity = Get(id, kind);                  \
        if (entity != NULL)                              \
            entity->field = callback;                    \
        pthread_mutex_unlock(&lock);                     \
        return entity != NULL ? RTC_ERR_SUCCESS : RTC_ERR_INVALID; \
    } while (0)

int rtcSetLocalDescriptionCallback(int pc, rtcDescriptionCallbackFunc cb) { SET_CALLBACK(PEER, onDescription, pc, cb); }
int rtcSetLocalCandidateCallback(int pc, rtcCandidateCallbackFunc cb) { SET_CALLBACK(PEER, onCandidate, pc, cb); }
int rtcSetStateChangeCallback(int pc, rtcStateChangeCallbackFunc cb) { SET_CALLBACK(PEER, onState, pc, cb); }
int rtcSetDataChannelCallback(int pc, rtcDataChannelCallbackFunc cb) { SET_CALLBACK(PEER, onDataChannel, pc, cb); }
int rtcSetClosedCallback(int id, rtcClosedCallbackFunc cb) { SET_CALLBACK(CHANNEL, onClosed, id, cb); }
int rtcSetErrorCallback(int id, rtcErrorCallbackFunc cb) { SET_CALLBACK(CHANNEL, onError, id, cb); }
int rtcSetMessageCallback(int id, rtcMessageCallbackFunc cb) { SET_CALLBACK(CHANNEL, onMessage, id, cb); }

int rtcSetOpenCallback(int id, rtcOpenCallbackFunc cb) {
    pthread_mutex_lock(&lock);
    Entity *dc = Get(id, CHANNEL);
    if (dc != NULL) {
        dc->onOpen = cb;
        /* A channel already open (one the other side opened) says so to its new listener. */
        if (dc->open && cb)
            cb(id, dc->user);
    }
    pthread_mutex_unlock(&lock);
    return dc != NULL ? RTC_ERR_SUCCESS : RTC_ERR_INVALID;
}

int rtcSetRemoteDescription(int pc, const char *sdp, const char *type) {
    if (sdp == NULL)
        return RTC_ERR_INVALID;
    const char *ufrag = strstr(sdp, "a=ice-ufrag:");
    if (ufrag == NULL)
        return RTC_ERR_INVALID;
    pthread_mutex_lock(&lock);
    Entity *peer = Get(pc, PEER);
    if (peer == NULL) {
        pthread_mutex_unlock(&lock);
        return RTC_ERR_INVALID;
    }
    ufrag += strlen("a=ice-ufrag:");
    size_t length = strcspn(ufrag, "\r\n");
    snprintf(peer->remoteUfrag, sizeof peer->remoteUfrag, "%.*s", (int)(length < 11 ? length : 11), ufrag);
    peer->haveRemote = true;
    peer->remoteSince = Now();
    /* An offer is answered, as the real library's automatic negotiation does. */
    if (type == NULL ? strstr(sdp, "a=setup:actpass") != NULL : strcmp(type, "offer") == 0)
        peer->answerPending = true;
    SetState(pc, peer, RTC_CONNECTING);
    pthread_mutex_unlock(&lock);
    Wake();
    return RTC_ERR_SUCCESS;
}

int rtcAddRemoteCandidate(int pc, const char *cand, const char *mid) {
    (void)mid;
    if (cand == NULL)
        return RTC_ERR_INVALID;
    /* "... <address> <port> typ <kind> ...": the two fields before "typ". */
    char copy[256], *fields[32];
    int count = 0;
    snprintf(copy, sizeof copy, "%s", cand);
    for (char *field = strtok(copy, " \r\n"); field != NULL && count < 32; field = strtok(NULL, " \r\n"))
        fields[count++] = field;
    int typ = -1;
    for (int i = 0; i < count && typ < 0; i++)
        if (strcmp(fields[i], "typ") == 0)
            typ = i;
    struct sockaddr_in address = {.sin_family = AF_INET};
    if (typ < 2 || inet_pton(AF_INET, fields[typ - 2], &address.sin_addr) != 1)
        return RTC_ERR_INVALID;
    address.sin_port = htons((uint16_t)atoi(fields[typ - 1]));
    pthread_mutex_lock(&lock);
    Entity *peer = Get(pc, PEER);
    int result = RTC_ERR_INVALID;
    if (peer != NULL && peer->candidateCount < MAX_CANDIDATES) {
        peer->candidates[peer->candidateCount++] = address;
        result = RTC_ERR_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int rtcCreateDataChannelEx(int pc, const char *label, const rtcDataChannelInit *init) {
    (void)init; /* Every channel here is unordered and unreliable: datagrams are not resent. */
    pthread_mutex_lock(&lock);
    Entity *peer = Get(pc, PEER);
    int id = peer != NULL ? Take(CHANNEL) : RTC_ERR_INVALID;
    if (id > 0) {
        Entity *dc = &entities[id];
        dc->pc = pc;
        /* The offerer's streams are even, so they are never taken for the other side's. */
        dc->stream = peer->nextStream;
        peer->nextStream += 2;
        snprintf(dc->label, sizeof dc->label, "%s", label ? label : "");
        if (!peer->haveRemote)
            peer->offerPending = true;
    }
    pthread_mutex_unlock(&lock);
    Wake();
    return id;
}

int rtcDeleteDataChannel(int dc) {
    pthread_mutex_lock(&lock);
    Entity *channel = Get(dc, CHANNEL);
    if (channel == NULL) {
        pthread_mutex_unlock(&lock);
        return RTC_ERR_INVALID;
    }
    Entity *peer = Get(channel->pc, PEER);
    if (channel->open && peer != NULL && peer->connected)
        SendStream(peer, PACKET_CLOSE, channel->stream, NULL, 0);
    channel->kind = FREE;
    pthread_mutex_unlock(&lock);
    return RTC_ERR_SUCCESS;
}

int rtcSendMessage(int id, const char *data, int size) {
    if (data == NULL && size != 0)
        return RTC_ERR_INVALID;
    if (size < 0)
        size = (int)strlen(data);
    pthread_mutex_lock(&lock);
    Entity *dc = Get(id, CHANNEL);
    Entity *peer = dc != NULL ? Get(dc->pc, PEER) : NULL;
    int result = RTC_ERR_SUCCESS;
    if (peer == NULL)
        result = RTC_ERR_INVALID;
    else if (size > peer->maxMessage || size > MAX_PACKET - 3)
        result = RTC_ERR_INVALID;
    else if (!dc->open || !peer->connected)
        result = RTC_ERR_FAILURE;
    else
        SendStream(peer, PACKET_MESSAGE, dc->stream, data, (size_t)size);
    pthread_mutex_unlock(&lock);
    return result;
}

int rtcGetBufferedAmount(int id) {
    pthread_mutex_lock(&lock);
    Entity *dc = Get(id, CHANNEL);
    Entity *peer = dc != NULL ? Get(dc->pc, PEER) : NULL;
    int queued = 0;
    /* What the socket still holds to send. */
    if (peer != NULL && ioctl(peer->socket, SIOCOUTQ, &queued) != 0)
        queued = 0;
    pthread_mutex_unlock(&lock);
    return peer != NULL ? queued : RTC_ERR_INVALID;
}

int rtcGetSelectedCandidatePair(int pc, char *local, int localSize, char *remote, int remoteSize) {
    pthread_mutex_lock(&lock);
    Entity *peer = Get(pc, PEER);
    if (peer == NULL || !peer->connected) {
        pthread_mutex_unlock(&lock);
        return peer == NULL ? RTC_ERR_INVALID : RTC_ERR_NOT_AVAIL;
    }
    /* The local end is this machine's address on the route to the remote one, at the bound port. */
    struct sockaddr_in bound, route;
    socklen_t length = sizeof bound;
    getsockname(peer->socket, (struct sockaddr *)&bound, &length);
    int probe = socket(AF_INET, SOCK_DGRAM, 0);
    route = bound;
    if (probe >= 0 && connect(probe, (struct sockaddr *)&peer->selected, sizeof peer->selected) == 0) {
        length = sizeof route;
        getsockname(probe, (struct sockaddr *)&route, &length);
        route.sin_port = bound.sin_port;
    }
    if (probe >= 0)
        close(probe);
    bool listed = false;
    for (int i = 0; i < peer->candidateCount; i++)
        listed |= Same(&peer->candidates[i], &peer->selected);
    char localText[160], remoteText[160];
    Text(&route, localText, sizeof localText, "host");
    Text(&peer->selected, remoteText, sizeof remoteText, listed ? "host" : "prflx");
    pthread_mutex_unlock(&lock);
    int needed = (int)(strlen(localText) > strlen(remoteText) ? strlen(localText) : strlen(remoteText)) + 1;
    if ((local != NULL && localSize < (int)strlen(localText) + 1) || (remote != NULL && remoteSize < (int)strlen(remoteText) + 1))
        return RTC_ERR_TOO_SMALL;
    if (local != NULL)
        strcpy(local, localText);
    if (remote != NULL)
        strcpy(remote, remoteText);
    return needed;
}
