/* Stand-in for Windows' user32.dll, which Mono lacks: the functions that SyncHelper imports,
 * with the signatures its DllImports give. Each call asks the stand-in Premiere
 * (stubs/premiere) on its Unix socket ($PREMIERE_SOCKET, default /tmp/premiere-stand-in.sock),
 * one request per connection, and answers from what it says. Texts come as UTF-16 code
 * units, as Mono marshals a CharSet.Unicode StringBuilder. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

typedef int (*EnumProc)(intptr_t h, intptr_t p);

#define MOST 1024
#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 2

/* Sends one request and reads the whole numbers of its answer into out; returns how many. */
static int vask(long *out, int most, const char *format, va_list args)
{
    char request[256], reply[8 * MOST], *at = reply, *end;
    int length = vsnprintf(request, sizeof request - 1, format, args), got = 0, n, count = 0;
    request[length++] = '\n';
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    const char *path = getenv("PREMIERE_SOCKET");
    strncpy(address.sun_path, path ? path : "/tmp/premiere-stand-in.sock", sizeof address.sun_path - 1);
    int s = socket(AF_UNIX, SOCK_STREAM, 0);
    if (s < 0) return 0;
    if (connect(s, (struct sockaddr *)&address, sizeof address) == 0 && write(s, request, length) == length)
        while (got < (int)sizeof reply - 1 && (n = read(s, reply + got, sizeof reply - 1 - got)) > 0) got += n;
    close(s);
    reply[got] = 0;
    for (long v; count < most && (v = strtol(at, &end, 10), end != at); at = end) out[count++] = v;
    return count;
}

#define VASK(out, most, format, n) \
    va_list args; va_start(args, format); int n = vask(out, most, format, args); va_end(args)

static long ask(const char *format, ...)
{
    long v = 0;
    VASK(&v, 1, format, n);
    (void)n;
    return v;
}

static int text(uint16_t *buffer, int size, const char *format, ...)
{
    long units[MOST];
    VASK(units, MOST, format, n);
    if (size <= 0) return 0;
    if (n > size - 1) n = size - 1;
    for (int i = 0; i < n; i++) buffer[i] = (uint16_t)units[i];
    buffer[n] = 0;
    return n;
}

static int each(EnumProc callback, intptr_t param, const char *format, ...)
{
    long handles[MOST];
    VASK(handles, MOST, format, n);
    for (int i = 0; i < n && callback((intptr_t)handles[i], param); i++) {}
    return 1;
}

int EnumWindows(EnumProc callback, intptr_t param) { return each(callback, param, "EnumWindows"); }

int EnumChildWindows(intptr_t parent, EnumProc callback, intptr_t param)
{
    return each(callback, param, "EnumChildWindows %ld", (long)parent);
}

uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid)
{
    *pid = (uint32_t)ask("GetWindowThreadProcessId %ld", (long)h);
    return *pid ? 1 : 0; /* one UI thread */
}

int IsWindowVisible(intptr_t h) { return (int)ask("IsWindowVisible %ld", (long)h); }
int IsWindow(intptr_t h) { return (int)ask("IsWindow %ld", (long)h); }
int IsWindowEnabled(intptr_t h) { return (int)ask("IsWindowEnabled %ld", (long)h); }
int GetWindowText(intptr_t h, uint16_t *s, int n) { return text(s, n, "GetWindowText %ld", (long)h); }
int GetClassName(intptr_t h, uint16_t *s, int n) { return text(s, n, "GetClassName %ld", (long)h); }
intptr_t GetMenu(intptr_t h) { return (intptr_t)ask("GetMenu %ld", (long)h); }
int GetMenuItemCount(intptr_t m) { return (int)ask("GetMenuItemCount %ld", (long)m); }
intptr_t GetSubMenu(intptr_t m, int i) { return (intptr_t)ask("GetSubMenu %ld %d", (long)m, i); }
uint32_t GetMenuItemID(intptr_t m, int i) { return (uint32_t)ask("GetMenuItemID %ld %d", (long)m, i); }

/* Menus are read by position (MF_BYPOSITION), as SyncHelper asks. */
uint32_t GetMenuState(intptr_t m, uint32_t position, uint32_t flags)
{
    return (uint32_t)ask("GetMenuState %ld %u", (long)m, position);
}

int GetMenuString(intptr_t m, uint32_t position, uint16_t *s, int n, uint32_t flags)
{
    return text(s, n, "GetMenuString %ld %u", (long)m, position);
}

int PostMessage(intptr_t h, uint32_t msg, intptr_t w, intptr_t l)
{
    return (int)ask("PostMessage %ld %u %ld %ld", (long)h, msg, (long)w, (long)l);
}

intptr_t SendMessageTimeout(intptr_t h, uint32_t msg, intptr_t w, intptr_t l, uint32_t flags, uint32_t ms, intptr_t *result)
{
    *result = (intptr_t)ask("SendMessage %ld %u %ld %ld", (long)h, msg, (long)w, (long)l);
    return 1;
}

int SetForegroundWindow(intptr_t h) { return (int)ask("SetForegroundWindow %ld", (long)h); }
intptr_t GetForegroundWindow(void) { return (intptr_t)ask("GetForegroundWindow"); }
int GetDlgCtrlID(intptr_t h) { return (int)ask("GetDlgCtrlID %ld", (long)h); }

/* INPUT as SyncHelper lays it out: type at 0, the key's wVk at 8 and dwFlags at 12. */
uint32_t SendInput(uint32_t n, const unsigned char *inputs, int size)
{
    for (uint32_t i = 0; i < n; i++)
    {
        const unsigned char *input = inputs + (size_t)i * size;
        uint32_t type, flags;
        uint16_t vk;
        memcpy(&type, input, 4);
        memcpy(&vk, input + 8, 2);
        memcpy(&flags, input + 12, 4);
        if (type == INPUT_KEYBOARD && !(flags & KEYEVENTF_KEYUP)) ask("Key %u", vk);
    }
    return n;
}
