/* Stand-in for the Windows desktop shell (Explorer's desktop list view), not Windows code:
   the desktop state file ($HOME/.explorer/desktop.txt) and its icons from $HOME/Desktop. */
#include "desktop.h"
#include <dirent.h>
#include <stddef.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

const char *home_path(const char *leaf) {
    static __thread char path[4096];
    const char *home = getenv("HOME");
    snprintf(path, sizeof path, "%s/%s", home ? home : ".", leaf);
    return path;
}

int desktop_load(struct desktop *d) {
    char line[1024];
    FILE *f = fopen(home_path(".explorer/desktop.txt"), "r");
    memset(d, 0, offsetof(struct desktop, icons));
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        struct icon *i = &d->icons[d->count];
        int n = 0;
        line[strcspn(line, "\n")] = 0;
        if (sscanf(line, "pid %d", &d->pid) == 1 || sscanf(line, "dpi %d", &d->dpi) == 1 ||
            sscanf(line, "monitor \\\\.\\DISPLAY1 0 0 %d %d", &d->width, &d->height) == 2 ||
            sscanf(line, "spacing %d %d", &d->spacing_x, &d->spacing_y) == 2 ||
            sscanf(line, "autoarrange %d", &d->autoarrange) == 1) continue;
        if (d->count < MAX_ICONS && sscanf(line, "icon %d %d %n", &i->x, &i->y, &n) == 2 && n > 0) {
            snprintf(i->name, sizeof i->name, "%s", line + n);
            d->count++;
        }
    }
    fclose(f);
    return 1;
}

void desktop_save(const struct desktop *d) {
    char temp[4200];
    mkdir(home_path(".explorer"), 0755);
    snprintf(temp, sizeof temp, "%s.%d", home_path(".explorer/desktop.txt"), (int)getpid());
    FILE *f = fopen(temp, "w");
    if (!f) return;
    fprintf(f, "pid %d\ndpi %d\nmonitor \\\\.\\DISPLAY1 0 0 %d %d\nspacing %d %d\nautoarrange %d\n",
            d->pid, d->dpi, d->width, d->height, d->spacing_x, d->spacing_y, d->autoarrange);
    for (int k = 0; k < d->count; k++) fprintf(f, "icon %d %d %s\n", d->icons[k].x, d->icons[k].y, d->icons[k].name);
    fclose(f);
    rename(temp, home_path(".explorer/desktop.txt"));
}

int desktop_running(const struct desktop *d) {
    char path[64], comm[64] = "";
    if (d->pid <= 0 || kill(d->pid, 0) != 0) return 0;
    snprintf(path, sizeof path, "/proc/%d/comm", d->pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    if (!fgets(comm, sizeof comm, f)) comm[0] = 0;
    fclose(f);
    return strcmp(comm, "explorer\n") == 0;
}

/* The shown name: the file name less .lnk, .url or .appref-ms, as Explorer shows shortcuts. */
static void shown_name(const char *file, char *name, size_t size) {
    static const char *hidden[] = { ".lnk", ".url", ".appref-ms" };
    snprintf(name, size, "%s", file);
    char *dot = strrchr(name, '.');
    for (int k = 0; dot && k < 3; k++) if (strcasecmp(dot, hidden[k]) == 0) *dot = 0;
}

static int occupied(const struct desktop *d, int x, int y) {
    for (int k = 0; k < d->count; k++)
        if (abs(d->icons[k].x - x) < d->spacing_x / 2 && abs(d->icons[k].y - y) < d->spacing_y / 2) return 1;
    return 0;
}

/* Vanished files drop out; a new file takes the first free cell, column by column from the top left. */
int desktop_refresh(struct desktop *d) {
    char (*names)[512] = malloc(MAX_ICONS * sizeof *names);
    int found = 0, changed = 0;
    DIR *dir = opendir(home_path("Desktop"));
    struct dirent *e;
    while (dir && found < MAX_ICONS && (e = readdir(dir))) {
        char path[4700];
        struct stat st;
        snprintf(path, sizeof path, "%s/%s", home_path("Desktop"), e->d_name);
        if (e->d_name[0] == '.' || stat(path, &st) != 0 || !S_ISREG(st.st_mode)) continue;
        shown_name(e->d_name, names[found++], sizeof *names);
    }
    if (dir) closedir(dir);
    qsort(names, found, sizeof *names, (int (*)(const void *, const void *))strcmp);
    for (int k = 0; k < d->count; k++) {
        int present = 0;
        for (int n = 0; n < found && !present; n++) present = strcmp(names[n], d->icons[k].name) == 0;
        if (!present) { memmove(&d->icons[k], &d->icons[k + 1], (d->count - k - 1) * sizeof d->icons[0]); d->count--; k--; changed = 1; }
    }
    for (int n = 0; n < found && d->count < MAX_ICONS; n++) {
        int present = 0;
        for (int k = 0; k < d->count && !present; k++) present = strcmp(names[n], d->icons[k].name) == 0;
        if (present) continue;
        int rows = d->spacing_y > 0 ? (d->height - 2) / d->spacing_y : 1, x = 2, y = 2;
        if (rows < 1) rows = 1;
        for (int cell = 0; occupied(d, x = 2 + cell / rows * d->spacing_x, y = 2 + cell % rows * d->spacing_y); cell++);
        struct icon *i = &d->icons[d->count++];
        i->x = x; i->y = y;
        snprintf(i->name, sizeof i->name, "%s", names[n]);
        changed = 1;
    }
    free(names);
    return changed;
}
