/* Stand-in for Apple's CoreGraphics display functions (CGGetActiveDisplayList and friends), built as libcoregraphics.so. */
#include <stddef.h>
#include <stdint.h>

#define MAX_DISPLAYS 16
#define MAX_CALLBACKS 8

typedef void (*ReconfigurationCallback)(uint32_t display, uint32_t flags, void *userInfo);

static uint32_t display_count = 1;          /* display ids are 1..display_count */
static uint32_t mirrors[MAX_DISPLAYS + 1];  /* mirrors[id] = id it mirrors, 0 = none */
static ReconfigurationCallback callbacks[MAX_CALLBACKS];
static void *callback_user_info[MAX_CALLBACKS];
static int callback_count;

static int is_display(uint32_t display) { return display >= 1 && display <= display_count; }

uint32_t CGGetActiveDisplayList(uint32_t maxDisplays, uint32_t *displays, uint32_t *displayCount)
{
    uint32_t n = display_count;
    if (displays != NULL) {          /* with no array, CoreGraphics reports the total count */
        if (n > maxDisplays) n = maxDisplays;
        for (uint32_t i = 0; i < n; i++) displays[i] = i + 1;
    }
    if (displayCount != NULL) *displayCount = n;
    return 0;
}

uint32_t CGDisplayIsAsleep(uint32_t display) { (void)display; return 0; }

uint32_t CGDisplayIsOnline(uint32_t display) { return is_display(display) ? 1 : 0; }

uint32_t CGDisplayMirrorsDisplay(uint32_t display) { return is_display(display) ? mirrors[display] : 0; }

void CGDisplayRegisterReconfigurationCallback(ReconfigurationCallback cb, void *userInfo)
{
    if (cb == NULL || callback_count >= MAX_CALLBACKS) return;
    callbacks[callback_count] = cb;
    callback_user_info[callback_count] = userInfo;
    callback_count++;
}

/* Host side: change the display set, then tell every registered callback about each display. */
void HostSetDisplays(uint32_t count, const uint32_t *mirrorOf)
{
    if (count > MAX_DISPLAYS) count = MAX_DISPLAYS;
    display_count = count;
    for (uint32_t id = 0; id <= MAX_DISPLAYS; id++)
        mirrors[id] = (mirrorOf != NULL && id >= 1 && id <= count) ? mirrorOf[id - 1] : 0;

    int registered = callback_count;  /* callbacks added while notifying wait for the next change */
    for (uint32_t id = 1; id <= count; id++)
        for (int i = 0; i < registered; i++)
            callbacks[i](id, 0, callback_user_info[i]);
}

/* Host side: a new app in the same process starts with one display and no callbacks. */
void HostReset(void)
{
    callback_count = 0;
    HostSetDisplays(1, NULL);
}
