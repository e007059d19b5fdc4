/*
 * A plain stand-in for the Windows print spooler (winspool.drv), so that Print Queue Tidy runs
 * where there is none. It exports the five entry points that src/PrintSpooler.cs imports.
 *
 * The queues live in the folder named by SPOOL_DIR ("spool" under the current folder when it is
 * unset): each regular file directly in it is one local printer, named by the file's name, and
 * each line of that file is one job, "JobId<TAB>user<TAB>document<TAB>yyyy-MM-dd HH:mm:ss" (UTC).
 *
 * Strings cross as UTF-16 (char16_t), failures set errno to the Win32 error code, which is what
 * Marshal.GetLastWin32Error() reads under .NET on Linux.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <uchar.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801
#define PRINTER_ENUM_LOCAL 0x2
#define PRINTER_ACCESS_ADMINISTER 0x4
#define JOB_CONTROL_DELETE 5

typedef int BOOL;

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
    char16_t *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment,
        *pLocation;
    void *pDevMode;
    char16_t *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs,
        AveragePPM;
} PRINTER_INFO_2;

typedef struct {
    uint32_t JobId;
    char16_t *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1;

typedef struct {
    char16_t *pDatatype;
    void *pDevMode;
    int32_t DesiredAccess;
} PRINTER_DEFAULTS;

/* What a handle from OpenPrinterW remembers. */
typedef struct {
    char16_t *name;
    size_t nameSize;
    char *path;
    int admin;
} PRINTER;

/* One line of a queue file, its strings already in UTF-16. */
typedef struct {
    uint32_t id;
    char16_t *user, *document;
    size_t userSize, documentSize;
    SYSTEMTIME submitted;
} JOB;

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

/* Converts with iconv into a new zero-terminated string; for a UTF-16 result, *size (where given)
 * gets its bytes, terminator too. */
static void *convert(const char *to, const char *from, const void *in, size_t inSize, size_t *size)
{
    size_t room = inSize * 2;
    char *out = calloc(1, room + sizeof(char16_t)), *end = out, *next = (char *)in;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &next, &inSize, &end, &room);
    iconv_close(cd);
    if (size)
        *size = end - out + sizeof(char16_t);
    return out;
}

static char16_t *utf16(const char *s, size_t *size)
{
    return convert("UTF-16LE", "UTF-8", s, strlen(s), size);
}

static const char *spool_dir(void)
{
    const char *dir = getenv("SPOOL_DIR");
    return dir ? dir : "spool";
}

static char *spool_path(const char *name)
{
    char *path;
    asprintf(&path, "%s/%s", spool_dir(), name);
    return path;
}

/* Copies size bytes to *strings, moving it on, and returns where they now stand. */
static char16_t *place(char **strings, const void *s, size_t size)
{
    char16_t *at = memcpy(*strings, s, size);
    *strings += size;
    return at;
}

/* Reads a queue file's jobs into *jobs and returns their count; a queue that can't be read is
 * empty. Lines without all four fields are passed over. */
static size_t read_jobs(const char *path, JOB **jobs)
{
    FILE *f = fopen(path, "r");
    char *line = NULL;
    size_t count = 0, length = 0;
    *jobs = NULL;
    if (!f)
        return 0;
    while (getline(&line, &length, f) > 0) {
        char *rest = line, *id = strsep(&rest, "\t"), *user = strsep(&rest, "\t"),
             *document = strsep(&rest, "\t"), *when = strsep(&rest, "\t\n");
        struct tm tm = {0};
        if (!when)
            continue;
        *jobs = realloc(*jobs, (count + 1) * sizeof(JOB));
        JOB *job = &(*jobs)[count++];
        job->id = strtoul(id, NULL, 10);
        job->user = utf16(user, &job->userSize);
        job->document = utf16(document, &job->documentSize);
        strptime(when, "%Y-%m-%d %H:%M:%S", &tm);
        time_t t = timegm(&tm);
        gmtime_r(&t, &tm);
        job->submitted = (SYSTEMTIME){tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_wday, tm.tm_mday,
                                      tm.tm_hour, tm.tm_min, tm.tm_sec, 0};
    }
    free(line);
    fclose(f);
    return count;
}

BOOL EnumPrintersW(uint32_t Flags, const char16_t *Name, uint32_t Level, void *pPrinterEnum,
                   uint32_t cbBuf, uint32_t *pcbNeeded, uint32_t *pcReturned)
{
    if (Level != 2)
        return fail(ERROR_INVALID_LEVEL);
    struct dirent **entries = NULL;
    struct stat st;
    int found = Flags & PRINTER_ENUM_LOCAL ? scandir(spool_dir(), &entries, NULL, alphasort) : 0;
    char16_t *names[found > 0 ? found : 1];
    size_t sizes[found > 0 ? found : 1], count = 0, needed = 0;
    (void)Name;
    for (int i = 0; i < found; i++) {
        char *path = spool_path(entries[i]->d_name);
        if (stat(path, &st) == 0 && S_ISREG(st.st_mode)) {
            names[count] = utf16(entries[i]->d_name, &sizes[count]);
            needed += sizeof(PRINTER_INFO_2) + sizes[count++];
        }
        free(path);
        free(entries[i]);
    }
    free(entries);
    *pcbNeeded = needed;
    *pcReturned = 0;
    if (needed <= cbBuf) {
        PRINTER_INFO_2 *records = pPrinterEnum;
        char *strings = (char *)(records + count);
        for (size_t i = 0; i < count; i++)
            records[i] = (PRINTER_INFO_2){.pPrinterName = place(&strings, names[i], sizes[i])};
        *pcReturned = count;
    }
    for (size_t i = 0; i < count; i++)
        free(names[i]);
    return needed <= cbBuf ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}

BOOL OpenPrinterW(const char16_t *pPrinterName, void **phPrinter, const PRINTER_DEFAULTS *pDefault)
{
    size_t length = 0;
    while (pPrinterName[length])
        length++;
    char *name = convert("UTF-8", "UTF-16LE", pPrinterName, length * sizeof(char16_t), NULL);
    char *path = spool_path(name);
    struct stat st;
    int admin = (pDefault->DesiredAccess & PRINTER_ACCESS_ADMINISTER) != 0;
    int code = stat(path, &st) != 0 || !S_ISREG(st.st_mode) ? ERROR_INVALID_PRINTER_NAME
               : admin && !(st.st_mode & S_IWUSR)            ? ERROR_ACCESS_DENIED
                                                             : 0;
    free(name);
    if (code) {
        free(path);
        return fail(code);
    }
    size_t nameSize = (length + 1) * sizeof(char16_t);
    PRINTER *printer = malloc(sizeof(PRINTER));
    *printer = (PRINTER){memcpy(malloc(nameSize), pPrinterName, nameSize), nameSize, path, admin};
    *phPrinter = printer;
    return 1;
}

BOOL ClosePrinter(void *hPrinter)
{
    PRINTER *printer = hPrinter;
    free(printer->name);
    free(printer->path);
    free(printer);
    return 1;
}

BOOL EnumJobsW(void *hPrinter, uint32_t FirstJob, uint32_t NoJobs, uint32_t Level, void *pJob,
               uint32_t cbBuf, uint32_t *pcbNeeded, uint32_t *pcReturned)
{
    PRINTER *printer = hPrinter;
    JOB *jobs;
    if (Level != 1)
        return fail(ERROR_INVALID_LEVEL);
    size_t total = read_jobs(printer->path, &jobs), first = FirstJob < total ? FirstJob : total,
           count = total - first < NoJobs ? total - first : NoJobs, needed = 0;
    for (size_t i = first; i < first + count; i++)
        needed += sizeof(JOB_INFO_1) + jobs[i].userSize + jobs[i].documentSize;
    if (count)
        needed += printer->nameSize;
    *pcbNeeded = needed;
    *pcReturned = 0;
    if (needed <= cbBuf) {
        JOB_INFO_1 *records = pJob;
        char *strings = (char *)(records + count);
        char16_t *printerName = count ? place(&strings, printer->name, printer->nameSize) : NULL;
        for (size_t i = 0; i < count; i++) {
            JOB *job = &jobs[first + i];
            records[i] = (JOB_INFO_1){.JobId = job->id,
                                      .pPrinterName = printerName,
                                      .pUserName = place(&strings, job->user, job->userSize),
                                      .pDocument = place(&strings, job->document, job->documentSize),
                                      .Position = first + i + 1,
                                      .Submitted = job->submitted};
        }
        *pcReturned = count;
    }
    for (size_t i = 0; i < total; i++) {
        free(jobs[i].user);
        free(jobs[i].document);
    }
    free(jobs);
    return needed <= cbBuf ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}

BOOL SetJobW(void *hPrinter, uint32_t JobId, uint32_t Level, void *pJob, uint32_t Command)
{
    PRINTER *printer = hPrinter;
    (void)pJob;
    if (!printer->admin)
        return fail(ERROR_ACCESS_DENIED);
    FILE *f = Level == 0 && Command == JOB_CONTROL_DELETE ? fopen(printer->path, "r") : NULL;
    if (!f)
        return fail(ERROR_INVALID_PARAMETER);
    char *line = NULL, *kept = NULL;
    size_t length = 0, keptSize = 0;
    int found = 0;
    FILE *rest = open_memstream(&kept, &keptSize);
    while (getline(&line, &length, f) > 0) {
        if (!found && strtoul(line, NULL, 10) == JobId)
            found = 1;
        else
            fputs(line, rest);
    }
    fclose(f);
    fclose(rest);
    free(line);
    if (found) {
        f = fopen(printer->path, "w");
        fwrite(kept, 1, keptSize, f);
        fclose(f);
    }
    free(kept);
    return found ? 1 : fail(ERROR_INVALID_PARAMETER);
}
