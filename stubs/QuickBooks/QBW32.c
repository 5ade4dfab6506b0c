/* Stand-in for QuickBooks Desktop's QBW32.EXE, a host program that is not rebuilt: it records the
   company file it was asked to open in QBW32.log beside it, prints it, and stays up a few seconds. */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char log[PATH_MAX + 16];
    const char *file = argc > 1 ? argv[1] : "";
    ssize_t n = readlink("/proc/self/exe", log, PATH_MAX);
    FILE *f;
    if (n < 0)
        return 1;
    log[n] = 0;
    strcpy(strrchr(log, '/') + 1, "QBW32.log");
    if ((f = fopen(log, "a")) != NULL) {
        fprintf(f, "%s\n", file);
        fclose(f);
    }
    printf("QuickBooks opened %s\n", file);
    fflush(stdout);
    sleep(5);
    return 0;
}
