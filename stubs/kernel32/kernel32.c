/* Stand-in for kernel32's GetNamedPipeServerProcessId, the one Windows API call that src/ makes, for Mono on
   Linux: there a named pipe is a Unix socket and its handle the socket's file descriptor, so the server's pid
   is the peer's credentials. Built as libkernel32.so beside the exe; the bridge starts with it in LD_PRELOAD. */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/socket.h>

int GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *server_pid)
{
    struct ucred credentials;
    socklen_t length = sizeof credentials;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &credentials, &length) != 0) return 0;
    *server_pid = (uint32_t)credentials.pid;
    return 1;
}
