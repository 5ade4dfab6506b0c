/* Stand-in for the maker's native repair engine FileDiag.dll, built as libFileDiag.so.
   It reads plain-text company files: the first line "QBW <major> <release> <flavour> <offset>"
   (a transaction log starts "TLG <offset>"), then USER, PROBLEM, ASSERTION and data lines.
   Every answer comes from the file it is handed or from the calls made to it. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <ftw.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

typedef void (*LOGGER)(const char *msg);
typedef void (*TERMINATE)(void);

#define QBFD_CORRUPTION 8ULL      /* QBFD_ERROR_DB_CORRUPTION */
#define QBFD_UPGRADED 1ULL        /* the file was upgraded to the QB2011 format */
#define QBFD_UPGRADE_FAILED 4096ULL

static LOGGER g_log, g_status;
static TERMINATE g_term;
static char g_file[4096], g_user[256], g_pass[256];
static int g_major, g_release, g_assertion, g_fixable, g_fixed, g_unfixed, g_firstFlag;
static int g_dbver = -1, g_corruptionFixed, g_colReq, g_colDone, g_force6130, g_names, g_allNames, g_publications;
static unsigned long long g_flags;
static char g_flavour[64], g_header[512], g_errors[3072], g_problem[4096], g_solution[4096];
static char g_nameInfo[4096], g_recovered[512], g_tmp[512];

/* The tool hands Windows paths: backslashes become slashes here. */
static char *unix_path(char *dst, size_t size, const char *src)
{
    char *p;
    if (dst != src)
        snprintf(dst, size, "%s", src ? src : "");
    for (p = dst; *p; p++)
        if (*p == '\\')
            *p = '/';
    return dst;
}

static FILE *open_path(const char *path, const char *mode)
{
    char p[4096];
    return fopen(unix_path(p, sizeof p, path), mode);
}

static void say(LOGGER to, const char *fmt, ...)
{
    char msg[4096];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    if (to)
        to(msg);
}

static void append(char *dst, size_t size, const char *sep, const char *text)
{
    size_t n = strlen(dst);
    snprintf(dst + n, size - n, "%s%s", n ? sep : "", text);
}

static int is_fixable(const char *kind, const char *text)
{
    return strcmp(kind, "fixable") == 0 || (g_force6130 && strstr(text, "6130") != NULL);
}

/* Reads a company file's header and damage into the diagnosis state; 1 for a readable QBW file. */
static int load(const char *path)
{
    char line[4096], kind[32], sep[2];
    unsigned long long flag;
    int text;
    FILE *f = open_path(path, "r");
    g_major = g_release = g_assertion = g_fixable = g_unfixed = g_firstFlag = g_publications = 0;
    g_flags = 0;
    g_flavour[0] = g_header[0] = g_errors[0] = g_problem[0] = g_solution[0] = 0;
    if (!f) {
        say(g_log, "FileDiag: cannot open %s: %s", path, strerror(errno));
        return 0;
    }
    snprintf(g_file, sizeof g_file, "%s", path);
    if (!fgets(g_header, sizeof g_header, f)
        || sscanf(g_header, "QBW %d %d %63s %1s", &g_major, &g_release, g_flavour, sep) != 4) {
        say(g_log, "FileDiag: %s is not a readable company file", path);
        fclose(f);
        g_major = 0;
        return 0;
    }
    g_header[strcspn(g_header, "\r\n")] = 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "PROBLEM %llu %31s %n", &flag, kind, &text) == 2) {
            int fixable = is_fixable(kind, line + text);
            g_flags |= flag;
            if (!g_firstFlag)
                g_firstFlag = (int)flag;
            if (fixable)
                g_fixable++;
            else
                g_unfixed++;
            append(g_errors, sizeof g_errors, "; ", line + text);
            append(g_problem, sizeof g_problem, "\n", line + text);
            append(g_solution, sizeof g_solution, "\n", fixable ? "Repaired by rebuilding the damaged records." : "Cannot be repaired: restore a backup or send the file to support.");
        }
        else if (sscanf(line, "ASSERTION %d", &g_assertion) == 1) {
        }
        else if (strncmp(line, "PUBLICATION ", 12) == 0) {
            g_publications++;
        }
    }
    fclose(f);
    say(g_log, "FileDiag: %s: %d fixable and %d unfixable problems, flags %llu", path, g_fixable, g_unfixed, g_flags);
    return 1;
}

/* Copies src to dst without its fixable PROBLEM lines, or without its ASSERTION lines when asked;
   the header's major version becomes newMajor when that is set. Returns the lines dropped, -1 on failure. */
static int rewrite(const char *src, const char *dstPath, int dropAssertion, int newMajor)
{
    char tmp[4200], line[4096], kind[32], dst[4096];
    unsigned long long flag;
    int text, dropped = 0, first = 1;
    FILE *in = open_path(src, "r"), *out;
    if (!in)
        return -1;
    unix_path(dst, sizeof dst, dstPath);
    snprintf(tmp, sizeof tmp, "%s.fdtmp", dst);
    out = open_path(tmp, "w");
    if (!out) {
        fclose(in);
        return -1;
    }
    while (fgets(line, sizeof line, in)) {
        int m, r;
        char fl[64], off[64];
        if (first && newMajor && sscanf(line, "QBW %d %d %63s %63s", &m, &r, fl, off) == 4)
            snprintf(line, sizeof line, "QBW %d %d %s %s\n", newMajor, r, fl, off);
        first = 0;
        if (dropAssertion && strncmp(line, "ASSERTION ", 10) == 0) {
            dropped++;
            continue;
        }
        if (!dropAssertion && sscanf(line, "PROBLEM %llu %31s %n", &flag, kind, &text) == 2 && is_fixable(kind, line + text)) {
            line[strcspn(line, "\r\n")] = 0;
            if (strstr(line, "Duplicate Name"))
                g_names = 1;
            if (strstr(line, "Active Names"))
                g_allNames = 1;
            append(g_nameInfo, sizeof g_nameInfo, "\n", line + text);
            dropped++;
            continue;
        }
        fputs(line, out);
    }
    fclose(in);
    if (fclose(out) != 0 || rename(tmp, dst) != 0) {
        unlink(tmp);
        return -1;
    }
    return dropped;
}

static int check_login(const char *path, const char *user, const char *password)
{
    char line[4096], name[256], pass[256];
    FILE *f;
    if (!load(path) || g_assertion) {
        say(g_log, "FileDiag: the database in %s can't be opened for login", path);
        return 0;
    }
    f = open_path(path, "r");
    if (!f)
        return 0;
    while (fgets(line, sizeof line, f)) {
        pass[0] = 0;
        if (sscanf(line, "USER %255s %255s", name, pass) >= 1 && strcasecmp(name, user) == 0
            && strcmp(pass, password ? password : "") == 0) {
            fclose(f);
            return 1;
        }
    }
    fclose(f);
    return -103;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    return remove(path);
}

int DiagnoseProblem(LOGGER logMethod, const char *filePath)
{
    g_log = logMethod;
    g_fixed = 0;
    if (!load(filePath))
        return 0;
    return g_fixable + g_unfixed == 0;
}

void GetErrorStatus(int *sqlErrorCode, char *sqlErrorMessage, char *fileDiagErrorMessage)
{
    *sqlErrorCode = g_firstFlag;
    snprintf(sqlErrorMessage, 4096, "%s", g_problem);
    snprintf(fileDiagErrorMessage, 4096, "%s", g_solution);
}

void GetErrorStatusString(char *message)
{
    snprintf(message, 3072, "%s", g_errors);
}

void GetCompanyFileInfo(char *fileVersion, char *fileReleaseNumber)
{
    snprintf(fileVersion, 256, "%d", g_major);
    snprintf(fileReleaseNumber, 256, "%d", g_release);
}

void GetQBFlavour(char *qbFlavour)
{
    snprintf(qbFlavour, 256, "%s", g_flavour);
}

/* The GUID is a hash of the file's header and name; the database version follows the file's major version. */
void GetFileGUIDAndDBVersion(char *fileGUID, char *dbVersion)
{
    unsigned long long h = 1469598103934665603ULL, h2;
    const char *p;
    for (p = g_header; *p; p++)
        h = (h ^ (unsigned char)*p) * 1099511628211ULL;
    for (p = g_file; *p; p++)
        h = (h ^ (unsigned char)*p) * 1099511628211ULL;
    h2 = h * 6364136223846793005ULL + 1442695040888963407ULL;
    snprintf(fileGUID, 256, "{%08llX-%04llX-%04llX-%04llX-%012llX}", h >> 32, (h >> 16) & 0xFFFF, h & 0xFFFF,
             h2 >> 48, h2 & 0xFFFFFFFFFFFFULL);
    snprintf(dbVersion, 256, "%d", g_major >= 27 ? 17 : g_major >= 21 ? 16 : g_major >= 19 ? 11 : 9);
}

void SetColumnReorderRequiredStatus(int status)
{
    g_colReq = status;
}

int ValidateUserIdPassword(LOGGER statusUpdateMethod, LOGGER logMethod, const char *filePath, const char *userName,
                           const char *password)
{
    int result;
    g_status = statusUpdateMethod;
    g_log = logMethod;
    say(g_status, "Checking the login of %s", userName);
    snprintf(g_user, sizeof g_user, "%s", userName ? userName : "");
    snprintf(g_pass, sizeof g_pass, "%s", password ? password : "");
    result = check_login(filePath, g_user, g_pass);
    say(g_log, "FileDiag: login of %s to %s: %d", g_user, filePath, result);
    return result;
}

/* Without a database version set through SetDBVersion, no QuickBooks database libraries were found. */
int IsQBNotFound(void)
{
    return g_dbver < 0;
}

int RepairDatabaseFile(int loginRepair, int force6130fix)
{
    int dropped;
    g_force6130 = force6130fix;
    if (!g_file[0] || !load(g_file))
        return 0;
    dropped = rewrite(g_file, g_file, 0, 0);
    say(g_log, "FileDiag: repaired %d problems in %s", dropped, g_file);
    if (dropped < 0)
        return 0;
    g_fixed += dropped;
    g_colDone = g_colReq;
    if (loginRepair)
        return check_login(g_file, g_user, g_pass);
    load(g_file);
    return dropped > 0;
}

const char *GetColumnOrderFixStatus(void)
{
    return g_colDone ? "Column order fixed" : g_colReq ? "Column order fix pending" : "Column order fix not requested";
}

const char *GetColumnOrderFixErrorMessage(void)
{
    return g_colReq && !g_colDone ? "The company file has not been repaired yet" : "";
}

const char *GetNameInfoDetail(void)
{
    return g_nameInfo;
}

int IsFixableError(void)
{
    return g_fixable > 0;
}

int IsDupsInNameListFixed(void)
{
    return g_names;
}

int IsAllActiveNamesFixed(void)
{
    return g_allNames;
}

int GetNumberOfPublications(void)
{
    return g_publications;
}

int ValidateAndRepaireDbFile(LOGGER statusUpdateMethod, LOGGER logMethod, const char *fileName)
{
    int dropped;
    g_status = statusUpdateMethod;
    g_log = logMethod;
    if (!load(fileName))
        return 0;
    say(g_status, "Repairing %s", fileName);
    dropped = rewrite(fileName, fileName, 0, 0);
    if (dropped < 0)
        return 0;
    g_fixed += dropped;
    return 1;
}

void SetTerminateDbProc(TERMINATE dbProc)
{
    g_term = dbProc;
}

int GetDbFileStatus(const char *qbwFile, char *startOffset)
{
    char line[512], off[260], sep[2];
    int a, b;
    FILE *f = open_path(qbwFile, "r");
    startOffset[0] = 0;
    if (!f)
        return errno == EACCES || errno == EPERM ? 3 : 0;
    if (!fgets(line, sizeof line, f))
        line[0] = 0;
    fclose(f);
    if (sscanf(line, "QBW %d %d %*s %259s %1s", &a, &b, off, sep) == 3) {
        strcpy(startOffset, off);
        return 1;
    }
    if (sscanf(line, "TLG %259s %1s", off, sep) == 1) {
        strcpy(startOffset, off);
        return 2;
    }
    return 0;
}

int GetDBFileErrorInfo(const char *qbwFile)
{
    if (!load(qbwFile))
        return -1;
    say(g_log, "FileDiag: %s: assertion %d, errors: %s", qbwFile, g_assertion, g_errors);
    return g_fixable + g_unfixed;
}

/* Opening a readable file starts a transaction log beside it, as the database server does. */
int RunDbinFMode(const char *qbwFile)
{
    char tlg[4200], off[260];
    FILE *f;
    if (GetDbFileStatus(qbwFile, off) != 1)
        return 0;
    snprintf(tlg, sizeof tlg, "%s.TLG", qbwFile);
    unix_path(tlg, sizeof tlg, tlg);
    if (access(tlg, F_OK) != 0 && (f = open_path(tlg, "w")) != NULL) {
        fprintf(f, "TLG %s\n", off);
        fclose(f);
        say(g_log, "FileDiag: started transaction log %s", tlg);
    }
    return 1;
}

void RunDbinMmode(const char *qbwFile)
{
    RunDbinFMode(qbwFile);
}

/* One recovery pass: 0 when no assertion is left, 1 after removing one, -1 when the file can't be
   opened for writing, 2 when it is no longer a readable company file. */
int ApplyPaddingOffeset(const char *qbwFile)
{
    char off[260];
    FILE *f = open_path(qbwFile, "r+");
    if (!f) {
        if (g_term)
            g_term();
        return -1;
    }
    fclose(f);
    if (GetDbFileStatus(qbwFile, off) != 1)
        return 2;
    load(qbwFile);
    if (!g_assertion)
        return 0;
    return rewrite(qbwFile, qbwFile, 1, 0) > 0 ? 1 : -1;
}

void UpdateDBCorruptionDixState(int state)
{
    g_corruptionFixed = state;
}

/* Replays a transaction log into the company file when both start at the same offset. The file's start
   offset then moves past the log's transactions, so neither that log nor a copy of it fits it again. */
int RunRecoveryDbOptionsUsingTlgFile(const char *qbwFile, const char *tlgFile)
{
    char qoff[260], toff[260], line[4096], dst[4096], tmp[4200];
    FILE *in, *tlg, *out = NULL;
    int n = 0;
    if (GetDbFileStatus(qbwFile, qoff) != 1 || GetDbFileStatus(tlgFile, toff) != 2 || strcmp(qoff, toff) != 0) {
        say(g_log, "FileDiag: %s can't be replayed into %s", tlgFile, qbwFile);
        return 0;
    }
    unix_path(dst, sizeof dst, qbwFile);
    snprintf(tmp, sizeof tmp, "%s.fdtmp", dst);
    in = open_path(qbwFile, "r");
    tlg = open_path(tlgFile, "r");
    if (in && tlg)
        out = open_path(tmp, "w");
    if (!out) {
        if (in)
            fclose(in);
        if (tlg)
            fclose(tlg);
        return 0;
    }
    fgets(line, sizeof line, tlg);
    while (fgets(line, sizeof line, tlg))
        n++;
    rewind(tlg);
    fgets(line, sizeof line, tlg);
    fgets(line, sizeof line, in);
    *strrchr(line, ' ') = 0;
    fprintf(out, "%s %lld\n", line, atoll(qoff) + n);
    while (fgets(line, sizeof line, in))
        fputs(line, out);
    while (fgets(line, sizeof line, tlg))
        fputs(line, out);
    fclose(in);
    fclose(tlg);
    if (fclose(out) != 0 || rename(tmp, dst) != 0) {
        unlink(tmp);
        return 0;
    }
    say(g_log, "FileDiag: replayed %d transactions from %s into %s", n, tlgFile, qbwFile);
    return 1;
}

void Clean(void)
{
    g_corruptionFixed = 0;
    if (g_tmp[0])
        nftw(g_tmp, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
}

void SetDBVersion(int dbver, const char *qbInstPath)
{
    g_dbver = dbver;
    say(g_log, "FileDiag: database version %d from %s", dbver, qbInstPath);
}

/* Starts the un-elevated helper "LaunchFileDrReadMe.exe FileOP" from the folder this library lies in. */
int InvokeNonPrivilageFDProc(void)
{
    Dl_info info;
    char dir[4096], exe[4200];
    pid_t pid;
    if (!dladdr((void *)InvokeNonPrivilageFDProc, &info) || !info.dli_fname)
        return 0;
    snprintf(dir, sizeof dir, "%s", info.dli_fname);
    *(strrchr(dir, '/') ? strrchr(dir, '/') : dir) = 0;
    snprintf(exe, sizeof exe, "%s/LaunchFileDrReadMe.exe", dir[0] ? dir : ".");
    if (access(exe, R_OK) != 0)
        return 0;
    pid = fork();
    if (pid == 0) {
        if (fork() == 0) {
            execlp("mono", "mono", exe, "FileOP", (char *)NULL);
            _exit(127);
        }
        _exit(0);
    }
    if (pid < 0)
        return 0;
    waitpid(pid, NULL, 0);
    say(g_log, "FileDiag: started %s FileOP", exe);
    return 1;
}

int IsCurrentUserLocalAdministrator(void)
{
    return geteuid() == 0;
}

int CheckForDbAssertion(const char *qbwFile)
{
    if (!load(qbwFile))
        return 2;
    return g_assertion;
}

unsigned long long DiagnoseAndRepairFileProblems(const char *qbwFile, int force6130fix, int bForceUR, short doStepUpgrade)
{
    char path[4096];
    const char *base = strrchr(unix_path(path, sizeof path, qbwFile), '/');
    unsigned long long flags;
    int dropped, upgrade;
    g_force6130 = force6130fix;
    g_fixed = 0;
    g_recovered[0] = 0;
    say(g_status, "Diagnosing the company file...");
    if (!load(qbwFile))
        return QBFD_CORRUPTION;
    flags = g_flags;
    upgrade = doStepUpgrade && g_major < 21;
    if (upgrade && g_unfixed) {
        say(g_log, "FileDiag: %s can't be upgraded while it has unfixable problems", qbwFile);
        return QBFD_UPGRADE_FAILED;
    }
    snprintf(g_recovered, sizeof g_recovered, "%s/%s", g_tmp, base ? base + 1 : path);
    say(g_status, "Repairing the company file...");
    dropped = rewrite(qbwFile, g_recovered, 0, upgrade ? 21 : 0);
    if (dropped < 0 || (dropped == 0 && !upgrade && g_corruptionFixed != 1)) {
        unlink(g_recovered);
        g_recovered[0] = 0;
        dropped = dropped < 0 ? 0 : dropped;
    }
    g_fixed = dropped + upgrade;
    if (upgrade)
        flags |= QBFD_UPGRADED;
    say(g_log, "FileDiag: %s: flags %llu, %d fixed, %d not fixed, bForceUR %d, recovered file '%s'", qbwFile, flags,
        g_fixed, g_unfixed, bForceUR, g_recovered);
    return flags;
}

void GetRecoveredFileFullPath(char *fileName)
{
    snprintf(fileName, 512, "%s", g_recovered);
}

void SetTLGFileName(const char *qbwFileName)
{
    say(g_log, "FileDiag: transaction log of %s is %s.TLG", qbwFileName, qbwFileName);
}

/* Normal recovery: a readable file loses its assertion and gets a fresh transaction log. */
int TryWithNormalRecovery(const char *qbwFileName)
{
    if (!load(qbwFileName) || rewrite(qbwFileName, qbwFileName, 1, 0) < 0)
        return 0;
    return RunDbinFMode(qbwFileName);
}

int GetTempFileDir(char *outTempDirpath)
{
    const char *t = getenv("TMPDIR");
    snprintf(g_tmp, sizeof g_tmp, "%s/QBFDTemp%d", t && *t ? t : "/tmp", (int)getpid());
    snprintf(outTempDirpath, 512, "%s", g_tmp);
    return (int)strlen(g_tmp);
}

int GetNumberIssueFixedCount(void)
{
    return g_fixed;
}

int GetNumberNonFixedissueCount(void)
{
    return g_unfixed;
}

short isDataBaseOlderThan2010(LOGGER logMethod, const char *filePath)
{
    g_log = logMethod;
    if (!load(filePath))
        return 0;
    return g_major < 21;
}
