/* Stand-in for the Windows spooler (winspool.Drv), for running DorvoZo under Mono on Linux.
 * Only the functions USBDirectPrinter calls. A printer is a folder under $WINSPOOL_DIR named
 * as the queue; each document sent to it is written to its own file there (1.prn, 2.prn, ...).
 * A printer whose folder does not exist is not installed: OpenPrinterA fails for it.
 * Build: gcc -shared -fPIC -o libwinspool.Drv.so winspool.c (Mono finds it through LD_LIBRARY_PATH). */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_INVALID_PRINTER_NAME 1801

typedef struct { char folder[PATH_MAX]; int fd; } printer;
typedef struct { const char *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1A;

int OpenPrinterA(const char *name, printer **handle, void *defaults)
{
    const char *root = getenv("WINSPOOL_DIR");
    struct stat st;
    printer *p = calloc(1, sizeof *p);
    snprintf(p->folder, sizeof p->folder, "%s/%s", root ? root : "", name);
    if (!root || !*name || stat(p->folder, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(p);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    p->fd = -1;
    *handle = p;
    return 1;
}

int StartDocPrinterA(printer *p, int level, DOC_INFO_1A *info)
{
    char path[PATH_MAX + 16];
    int n = 0;
    while (p->fd < 0) {
        snprintf(path, sizeof path, "%s/%d.prn", p->folder, ++n);
        p->fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0644);
        if (p->fd < 0 && errno != EEXIST)
            return 0;
    }
    return n;
}

int StartPagePrinter(printer *p) { return p->fd >= 0; }

int EndPagePrinter(printer *p) { return p->fd >= 0; }

int WritePrinter(printer *p, const void *bytes, int count, int *written)
{
    *written = p->fd < 0 ? -1 : (int)write(p->fd, bytes, count);
    if (*written < 0)
        *written = 0;
    return *written == count;
}

int EndDocPrinter(printer *p)
{
    int ok = p->fd >= 0 && close(p->fd) == 0;
    p->fd = -1;
    return ok;
}

int ClosePrinter(printer *p)
{
    if (p->fd >= 0)
        close(p->fd);
    free(p);
    return 1;
}
