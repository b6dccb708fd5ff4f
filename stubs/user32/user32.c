/*
 * Stand-in for Windows' user32.dll under Mono (mapped by a dllmap in the launcher's App.config):
 * the three calls the launcher makes. Built by the launcher's build on non-Windows systems.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_MESSAGES 256

static uint16_t *names[MAX_MESSAGES];
static int count;

static size_t length16(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* A distinct id per name, in the range Windows gives registered messages (0xC000-0xFFFF). */
int RegisterWindowMessage(const uint16_t *name)
{
    if (name == NULL || name[0] == 0) return 0;
    size_t bytes = (length16(name) + 1) * sizeof(uint16_t);
    for (int i = 0; i < count; i++)
        if (memcmp(names[i], name, bytes) == 0) return 0xC000 + i;
    if (count == MAX_MESSAGES) return 0;
    names[count] = malloc(bytes);
    if (names[count] == NULL) return 0;
    memcpy(names[count], name, bytes);
    return 0xC000 + count++;
}

/* No other windows to raise this one above: report success. */
int SetForegroundWindow(void *window)
{
    (void)window;
    return 1;
}

int AllowSetForegroundWindow(int process_id)
{
    (void)process_id;
    return 1;
}
