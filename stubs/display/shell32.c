/*
 * Stand-in for the one shell32.dll entry point DisplayApi calls, for runs under Mono on Linux
 * (loaded as libshell32.so). SHQueryUserNotificationState reports "running Direct3D full
 * screen" (3) while the game stand-in runs in exclusive fullscreen, which stubs/game/game.sh
 * marks with the file $RESSYNC_STANDIN_DIR/fullscreen; otherwise "accepts notifications" (5).
 */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int SHQueryUserNotificationState(int *state)
{
    char path[4096];
    const char *dir = getenv("RESSYNC_STANDIN_DIR");
    if (!state) return 0x80070057; /* E_INVALIDARG */
    if (dir) snprintf(path, sizeof path, "%s/fullscreen", dir);
    else snprintf(path, sizeof path, "/tmp/ressync-standin-%d/fullscreen", (int)getuid());
    *state = access(path, F_OK) == 0 ? 3 : 5;
    return 0;
}
