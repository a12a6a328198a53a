/* Stand-in for the Windows desktop shell (Explorer's desktop list view), not Windows code:
   the state that the explorer program and libuser32.so share through one text file. */
#include <stdint.h>
#define MAX_ICONS 4096
struct icon { int x, y; char name[512]; };
struct desktop { int pid, dpi, width, height, spacing_x, spacing_y, autoarrange, count; struct icon icons[MAX_ICONS]; };
const char *home_path(const char *leaf);
int desktop_load(struct desktop *d);
void desktop_save(const struct desktop *d);
int desktop_refresh(struct desktop *d);
int desktop_running(const struct desktop *d);
