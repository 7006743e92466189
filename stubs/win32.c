/* Stand-in for the Windows libraries that src/Win32.cs imports (kernel32), for running Tandem
 * under Mono on Linux. Built into stubs/lib as libkernel32.so; Mono finds it through
 * LD_LIBRARY_PATH (see stubs/run). Only the functions Win32 imports are here. */
#include <fcntl.h>
#include <stdint.h>

/* A handle of the standard stream (STD_INPUT_HANDLE -10, STD_OUTPUT_HANDLE -11,
 * STD_ERROR_HANDLE -12): its descriptor plus one while the stream is open, else 0 (no handle). */
intptr_t GetStdHandle(int which)
{
    int fd = -10 - which;
    if (fd < 0 || fd > 2 || fcntl(fd, F_GETFD) == -1) return 0;
    return fd + 1;
}

/* A Linux process has no console to attach to: its standard streams are already its own. */
int AttachConsole(int pid)
{
    (void)pid;
    return 0;
}
