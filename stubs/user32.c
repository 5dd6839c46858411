/* Stand-in for Windows' user32 with just what DVRShared imports: FindWindowW and SendMessageW.
 * A window is a stand-in process (stubs/Windows) that writes the loopback port it listens on to
 * a file named after its title in $USER32_WINDOWS (default /tmp/user32-windows).
 * SendMessageW sends msg (4 bytes), wParam, lParam (8 bytes each) and a length (4 bytes) followed,
 * for WM_COPYDATA, by the cbData bytes at lpData; the window answers with 8 bytes.
 * Built into libuser32.so, which Mono loads for DllImport("user32.dll"). */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define WM_COPYDATA 0x4A

typedef struct { uintptr_t dwData; uint32_t cbData; void *lpData; } COPYDATASTRUCT;

static int all(int fd, void *buf, size_t len, int sending)
{
    for (size_t done = 0; done < len;) {
        ssize_t n = sending ? write(fd, (char *)buf + done, len - done) : read(fd, (char *)buf + done, len - done);
        if (n <= 0)
            return 0;
        done += n;
    }
    return 1;
}

/* Returns the window's port as its handle, or 0 where no window has that title. */
intptr_t FindWindowW(const uint16_t *className, const uint16_t *windowName)
{
    char title[256], path[512];
    size_t i = 0;
    const char *dir = getenv("USER32_WINDOWS");
    int port = 0;
    (void)className;
    for (; windowName && windowName[i] && i < sizeof title - 1; i++)
        title[i] = (char)windowName[i];
    title[i] = 0;
    snprintf(path, sizeof path, "%s/%s", dir ? dir : "/tmp/user32-windows", title);
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    if (fscanf(f, "%d", &port) != 1)
        port = 0;
    fclose(f);
    return port;
}

/* Waits for the window's answer; 0 where the window isn't there. */
intptr_t SendMessageW(intptr_t hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons((uint16_t)hWnd), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    const COPYDATASTRUCT *cds = msg == WM_COPYDATA ? (const COPYDATASTRUCT *)lParam : NULL;
    uint32_t length = cds ? cds->cbData : 0;
    int64_t head[2] = { wParam, lParam }, answer = 0;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (hWnd == 0 || fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0
        || !all(fd, &msg, 4, 1) || !all(fd, head, 16, 1) || !all(fd, &length, 4, 1)
        || (length && !all(fd, cds->lpData, length, 1)) || !all(fd, &answer, 8, 0))
        answer = 0;
    if (fd >= 0)
        close(fd);
    return (intptr_t)answer;
}
