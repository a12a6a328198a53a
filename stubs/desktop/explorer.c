/* Stand-in for the Windows desktop shell, not Windows code: the program "explorer".
   While it runs the desktop list view exists; it keeps the state in $HOME/.explorer/desktop.txt.
   Usage: explorer [--dpi N] [--auto-arrange]; ends on SIGINT or SIGTERM. */
#include "desktop.h"
#include <math.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static struct desktop d;

/* HKCU Control Panel\Desktop\WindowMetrics as Mono keeps it; absent spacing values are written as Windows holds them. */
static int metric(const char *name) {
    static const char *folder[] = { ".mono", ".mono/registry", ".mono/registry/CurrentUser", ".mono/registry/CurrentUser/control panel",
        ".mono/registry/CurrentUser/control panel/desktop", ".mono/registry/CurrentUser/control panel/desktop/windowmetrics" };
    char text[65536] = "", key[128], path[4096], *at;
    snprintf(path, sizeof path, "%s", home_path(".mono/registry/CurrentUser/control panel/desktop/windowmetrics/values.xml"));
    FILE *f = fopen(path, "r");
    if (f) { text[fread(text, 1, sizeof text - 1, f)] = 0; fclose(f); }
    snprintf(key, sizeof key, "name=\"%s\"", name);
    if (!(at = strstr(text, key))) {
        char *end = strstr(text, "</values>");
        if (end) *end = 0; else strcpy(text, "<values>\n");
        snprintf(text + strlen(text), sizeof text - strlen(text), "<value name=\"%s\" type=\"string\">-1125</value>\n</values>\n", name);
        for (int k = 0; k < 6; k++) mkdir(home_path(folder[k]), 0755);
        if ((f = fopen(path, "w"))) { fputs(text, f); fclose(f); }
        at = strstr(text, key);
    }
    return atoi(strchr(at, '>') + 1);
}

static void stop(int signal) { (void)signal; }

int main(int argc, char **argv) {
    int dpi = 96, autoarrange = 0;
    for (int k = 1; k < argc; k++) {
        if (strcmp(argv[k], "--dpi") == 0 && k + 1 < argc) dpi = atoi(argv[++k]);
        else if (strcmp(argv[k], "--auto-arrange") == 0) autoarrange = 1;
        else { fprintf(stderr, "usage: explorer [--dpi N] [--auto-arrange]\n"); return 2; }
    }
    desktop_load(&d);
    d.pid = getpid(); d.dpi = dpi; d.width = 1920; d.height = 1080; d.autoarrange = autoarrange;
    d.spacing_x = (int)lround(-metric("IconSpacing") * (double)dpi / 1440);
    d.spacing_y = (int)lround(-metric("IconVerticalSpacing") * (double)dpi / 1440);
    desktop_refresh(&d);
    desktop_save(&d);
    sigset_t block, wait;
    sigemptyset(&block); sigaddset(&block, SIGINT); sigaddset(&block, SIGTERM);
    sigprocmask(SIG_BLOCK, &block, &wait);
    signal(SIGINT, stop); signal(SIGTERM, stop);
    sigsuspend(&wait);
    desktop_load(&d);
    d.pid = 0;
    desktop_save(&d);
    return 0;
}
