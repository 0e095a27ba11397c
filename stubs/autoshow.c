/* Stand-in for autoshow.exe, the main program that auto keeps up to date.
   Build: cc -o autoshow.exe stubs/autoshow.c
   Appends a line with its process id to autoshow.log beside itself, then runs until it is closed. */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    char self[PATH_MAX], log[PATH_MAX + 16];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    if (n < 0) return 1;
    self[n] = '\0';
    snprintf(log, sizeof log, "%s/autoshow.log", dirname(self));
    FILE *f = fopen(log, "a");
    if (!f) return 1;
    fprintf(f, "%d\n", (int)getpid());
    fclose(f);
    for (;;) pause();
}
