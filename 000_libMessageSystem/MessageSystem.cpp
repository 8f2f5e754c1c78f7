// libMessageSystem: the native TCP message system that 001_libManagedMessageSystem P/Invokes.
// Sockets are non-blocking and all work, every callback included, runs inside MessageSystemPoll.
// A frame is: uint32 body length, uint16 message id, uint16 dispatch id count, the dispatch ids,
// then the body, all in native byte order.
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#include <algorithm>
#include <climits>
#include <cstdint>
#include <vector>

class MessageChannel;

typedef void (*OnAccept)(MessageChannel* mc, void* ud);
typedef void (*OnConnectSuccess)(MessageChannel* mc, void* ud);
typedef void (*OnConnectFailed)(int ec, void* ud);
typedef void (*OnLost)(MessageChannel* mc);
typedef void (*OnMsg)(MessageChannel* mc, const uint8_t* pBase, uint32_t length, uint16_t nDispatchId, uint16_t nMessageId);

struct Listener {
    int m_nFd;
    OnAccept m_pOnAccept;
    void* m_pUserData;
};

struct Connector {
    int m_nFd;
    int m_nError;
    OnConnectSuccess m_pOnSuccess;
    OnConnectFailed m_pOnFailed;
    void* m_pUserData;
};

class MessageSystem {
public:
    ~MessageSystem();
    void SetOption(uint32_t key, uint32_t value);
    void ListenLocalSystem(const char* ip, uint16_t port, OnAccept a, void* ud);
    void ConnectRemoteSystem(const char* ip, uint16_t port, OnConnectSuccess s, OnConnectFailed f, void* ud);
    void Poll(uint32_t wait);

    uint32_t m_nMaxMsgCacheSize = 65535;
    uint32_t m_nMaxBlockCacheSize = 1024 * 1024;
    // All work runs on the thread that calls Poll, so these two are only kept.
    uint32_t m_nSingleThread = 1;
    uint32_t m_nWorkThreadCount = 0;

private:
    MessageChannel* AddChannel(int fd);
    void Lose(MessageChannel* mc);

    std::vector<Listener*> m_vListeners;
    std::vector<Connector*> m_vConnectors;
    std::vector<MessageChannel*> m_vChannels;
    // Lost channels stay allocated until Destroy, so a late Send on them returns 0 safely.
    std::vector<MessageChannel*> m_vLostChannels;
};

class MessageChannel {
public:
    MessageChannel(MessageSystem* ms, int fd) : m_pSystem(ms), m_nFd(fd) {}
    int Send(const uint8_t* pData, uint32_t nLength, uint16_t nMessageId, const uint16_t* pDispatchIds, uint16_t nDispatchCount);
    void Flush();
    bool Receive();

    MessageSystem* m_pSystem;
    int m_nFd;
    bool m_bOpen = false;
    bool m_bFailed = false;
    OnLost m_pOnLost = nullptr;
    OnMsg m_pOnMsg = nullptr;
    std::vector<uint8_t> m_vRecv;
    std::vector<uint8_t> m_vSend;
    size_t m_nSendPos = 0;

private:
    bool Deliver();
};

static bool MakeAddress(const char* ip, uint16_t port, sockaddr_in& addr) {
    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_port = htons(port);
    return ip != nullptr && inet_pton(AF_INET, ip, &addr.sin_addr) == 1;
}

MessageSystem::~MessageSystem() {
    for (Listener* l : m_vListeners) {
        close(l->m_nFd);
        delete l;
    }
    for (Connector* c : m_vConnectors) {
        if (c->m_nFd >= 0)
            close(c->m_nFd);
        delete c;
    }
    for (MessageChannel* mc : m_vChannels) {
        close(mc->m_nFd);
        delete mc;
    }
    for (MessageChannel* mc : m_vLostChannels)
        delete mc;
}

void MessageSystem::SetOption(uint32_t key, uint32_t value) {
    switch (key) {
    case 0: m_nMaxMsgCacheSize = value; break;
    case 1: m_nMaxBlockCacheSize = value; break;
    case 2: m_nSingleThread = value; break;
    case 3: m_nWorkThreadCount = value; break;
    }
}

void MessageSystem::ListenLocalSystem(const char* ip, uint16_t port, OnAccept a, void* ud) {
    sockaddr_in addr;
    if (!MakeAddress(ip, port, addr))
        return;
    int fd = socket(AF_INET, SOCK_STREAM | SOCK_NONBLOCK | SOCK_CLOEXEC, 0);
    if (fd < 0)
        return;
    int on = 1;
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &on, sizeof(on));
    if (bind(fd, (sockaddr*)&addr, sizeof(addr)) != 0 || listen(fd, SOMAXCONN) != 0) {
        close(fd);
        return;
    }
    m_vListeners.push_back(new Listener{fd, a, ud});
}

void MessageSystem::ConnectRemoteSystem(const char* ip, uint16_t port, OnConnectSuccess s, OnConnectFailed f, void* ud) {
    // A connect that fails at once keeps its error and fd -1, and is reported by the next Poll.
    Connector* c = new Connector{-1, 0, s, f, ud};
    sockaddr_in addr;
    if (!MakeAddress(ip, port, addr)) {
        c->m_nError = EINVAL;
    } else if ((c->m_nFd = socket(AF_INET, SOCK_STREAM | SOCK_NONBLOCK | SOCK_CLOEXEC, 0)) < 0) {
        c->m_nError = errno;
    } else if (connect(c->m_nFd, (sockaddr*)&addr, sizeof(addr)) != 0 && errno != EINPROGRESS) {
        c->m_nError = errno;
        close(c->m_nFd);
        c->m_nFd = -1;
    }
    m_vConnectors.push_back(c);
}

MessageChannel* MessageSystem::AddChannel(int fd) {
    MessageChannel* mc = new MessageChannel(this, fd);
    m_vChannels.push_back(mc);
    return mc;
}

void MessageSystem::Lose(MessageChannel* mc) {
    close(mc->m_nFd);
    mc->m_nFd = -1;
    std::vector<uint8_t>().swap(mc->m_vRecv);
    std::vector<uint8_t>().swap(mc->m_vSend);
    mc->m_nSendPos = 0;
    m_vChannels.erase(std::find(m_vChannels.begin(), m_vChannels.end(), mc));
    m_vLostChannels.push_back(mc);
    if (mc->m_bOpen)
        mc->m_pOnLost(mc);
}

void MessageSystem::Poll(uint32_t wait) {
    // Callbacks may listen, connect, open and send, so Poll works on copies of the lists.
    std::vector<Listener*> vListeners(m_vListeners);
    std::vector<Connector*> vConnectors(m_vConnectors);
    std::vector<MessageChannel*> vChannels(m_vChannels);
    std::vector<pollfd> vFds;
    int nTimeout = wait > INT_MAX ? -1 : (int)wait;

    for (Listener* l : vListeners)
        vFds.push_back({l->m_nFd, POLLIN, 0});
    for (Connector* c : vConnectors) {
        if (c->m_nFd < 0)
            nTimeout = 0;
        vFds.push_back({c->m_nFd, POLLOUT, 0});
    }
    for (MessageChannel* mc : vChannels) {
        // Unopened channels are not read, so their data waits in the socket for Open.
        short events = (mc->m_bOpen ? POLLIN : 0) | (mc->m_nSendPos < mc->m_vSend.size() ? POLLOUT : 0);
        if (mc->m_bFailed)
            nTimeout = 0;
        vFds.push_back({events != 0 ? mc->m_nFd : -1, events, 0});
    }
    if (poll(vFds.data(), vFds.size(), nTimeout) < 0)
        return;

    size_t i = 0;
    for (Listener* l : vListeners) {
        if (vFds[i++].revents & POLLIN) {
            int fd;
            while ((fd = accept4(l->m_nFd, nullptr, nullptr, SOCK_NONBLOCK | SOCK_CLOEXEC)) >= 0)
                l->m_pOnAccept(AddChannel(fd), l->m_pUserData);
        }
    }
    for (Connector* c : vConnectors) {
        short revents = vFds[i++].revents;
        if (c->m_nFd >= 0 && revents == 0)
            continue;
        int nError = c->m_nError;
        socklen_t n = sizeof(nError);
        if (c->m_nFd >= 0)
            getsockopt(c->m_nFd, SOL_SOCKET, SO_ERROR, &nError, &n);
        m_vConnectors.erase(std::find(m_vConnectors.begin(), m_vConnectors.end(), c));
        if (nError == 0) {
            c->m_pOnSuccess(AddChannel(c->m_nFd), c->m_pUserData);
        } else {
            if (c->m_nFd >= 0)
                close(c->m_nFd);
            c->m_pOnFailed(nError, c->m_pUserData);
        }
        delete c;
    }
    for (MessageChannel* mc : vChannels) {
        short revents = vFds[i++].revents;
        bool bAlive = true;
        if (revents & POLLOUT)
            mc->Flush();
        if (mc->m_bOpen && (revents & (POLLIN | POLLHUP | POLLERR)))
            bAlive = mc->Receive();
        if (!bAlive || mc->m_bFailed)
            Lose(mc);
    }
}

int MessageChannel::Send(const uint8_t* pData, uint32_t nLength, uint16_t nMessageId, const uint16_t* pDispatchIds, uint16_t nDispatchCount) {
    size_t nFrame = 8 + 2 * (size_t)nDispatchCount + nLength;
    if (m_nFd < 0 || m_bFailed || nLength > m_pSystem->m_nMaxMsgCacheSize
        || m_vSend.size() - m_nSendPos + nFrame > m_pSystem->m_nMaxBlockCacheSize)
        return 0;
    const uint8_t* pLength = (const uint8_t*)&nLength;
    const uint8_t* pMessageId = (const uint8_t*)&nMessageId;
    const uint8_t* pCount = (const uint8_t*)&nDispatchCount;
    const uint8_t* pIds = (const uint8_t*)pDispatchIds;
    m_vSend.insert(m_vSend.end(), pLength, pLength + 4);
    m_vSend.insert(m_vSend.end(), pMessageId, pMessageId + 2);
    m_vSend.insert(m_vSend.end(), pCount, pCount + 2);
    m_vSend.insert(m_vSend.end(), pIds, pIds + 2 * (size_t)nDispatchCount);
    m_vSend.insert(m_vSend.end(), pData, pData + nLength);
    Flush();
    return m_bFailed ? 0 : 1;
}

void MessageChannel::Flush() {
    while (m_nSendPos < m_vSend.size()) {
        ssize_t n = send(m_nFd, m_vSend.data() + m_nSendPos, m_vSend.size() - m_nSendPos, MSG_NOSIGNAL | MSG_DONTWAIT);
        if (n < 0) {
            if (errno == EINTR)
                continue;
            if (errno != EAGAIN && errno != EWOULDBLOCK)
                m_bFailed = true;
            break;
        }
        m_nSendPos += n;
    }
    if (m_nSendPos == m_vSend.size()) {
        m_vSend.clear();
        m_nSendPos = 0;
    } else if (m_nSendPos > m_vSend.size() / 2) {
        m_vSend.erase(m_vSend.begin(), m_vSend.begin() + m_nSendPos);
        m_nSendPos = 0;
    }
}

// Returns false when the peer has closed, the socket failed or a frame is over the limit.
bool MessageChannel::Receive() {
    uint8_t buffer[65536];
    for (;;) {
        ssize_t n = recv(m_nFd, buffer, sizeof(buffer), MSG_DONTWAIT);
        if (n == 0)
            return false;
        if (n < 0) {
            if (errno == EINTR)
                continue;
            return errno == EAGAIN || errno == EWOULDBLOCK;
        }
        m_vRecv.insert(m_vRecv.end(), buffer, buffer + n);
        if (!Deliver() || m_bFailed)
            return false;
    }
}

bool MessageChannel::Deliver() {
    size_t nPos = 0;
    while (!m_bFailed && m_vRecv.size() - nPos >= 8) {
        const uint8_t* p = m_vRecv.data() + nPos;
        uint32_t nLength;
        uint16_t nMessageId, nDispatchCount, nDispatchId;
        memcpy(&nLength, p, 4);
        memcpy(&nMessageId, p + 4, 2);
        memcpy(&nDispatchCount, p + 6, 2);
        if (nLength > m_pSystem->m_nMaxMsgCacheSize)
            return false;
        size_t nHead = 8 + 2 * (size_t)nDispatchCount;
        if (m_vRecv.size() - nPos < nHead + nLength)
            break;
        for (uint16_t n = 0; n < nDispatchCount && !m_bFailed; ++n) {
            memcpy(&nDispatchId, p + 8 + 2 * n, 2);
            m_pOnMsg(this, p + nHead, nLength, nDispatchId, nMessageId);
        }
        nPos += nHead + nLength;
    }
    m_vRecv.erase(m_vRecv.begin(), m_vRecv.begin() + nPos);
    return true;
}

// Built with -fvisibility=hidden: only these functions are exported.
#pragma GCC visibility push(default)
extern "C" {

MessageSystem* MessageSystemCreate() {
    return new MessageSystem();
}

void MessageSystemDestroy(MessageSystem* ms) {
    delete ms;
}

void MessageSystemPoll(MessageSystem* ms, uint32_t wait) {
    ms->Poll(wait);
}

void MessageSystemSetOption(MessageSystem* ms, uint32_t key, uint32_t value) {
    ms->SetOption(key, value);
}

void MessageSystemConnectRemoteSystem(MessageSystem* ms, const char* ip, uint16_t port, OnConnectSuccess s, OnConnectFailed f, void* ud) {
    ms->ConnectRemoteSystem(ip, port, s, f, ud);
}

void MessageSystemListenLocalSystem(MessageSystem* ms, const char* ip, uint16_t port, OnAccept a, void* ud) {
    ms->ListenLocalSystem(ip, port, a, ud);
}

void MessageChannelOpen(MessageChannel* mc, OnLost l, OnMsg m) {
    mc->m_pOnLost = l;
    mc->m_pOnMsg = m;
    mc->m_bOpen = true;
}

int MessageChannelSend(MessageChannel* mc, const uint8_t* pData, uint32_t nLength, uint16_t nMessageId, uint16_t nDispatchId) {
    return mc->Send(pData, nLength, nMessageId, &nDispatchId, 1);
}

int MessageChannelBroadCast(MessageChannel* mc, const uint8_t* pData, uint32_t nLength, uint16_t nMessageId, const uint16_t* pDispatchIds, uint16_t nDispatchCount) {
    return mc->Send(pData, nLength, nMessageId, pDispatchIds, nDispatchCount);
}

}
#pragma GCC visibility pop
