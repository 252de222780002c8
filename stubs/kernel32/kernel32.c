/* Stand-in for the named events of Windows' kernel32, built as libkernel32.so into the tray
   program's folder, where Mono finds it for [DllImport("kernel32")].
   Each named event is a file $TMPDIR/kernel32-events/<name> (TMPDIR defaults to /tmp) holding
   1 when set and 0 when not, so that every process sees its state. A handle is that file's path.
   Events are manual-reset, as the program creates them. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102

static char *event_path(const char *name)
{
    const char *tmp = getenv("TMPDIR");
    char *path = malloc(strlen(tmp && *tmp ? tmp : "/tmp") + strlen(name) + 17);
    sprintf(path, "%s/kernel32-events", tmp && *tmp ? tmp : "/tmp");
    mkdir(path, 0777);
    strcat(strcat(path, "/"), name);
    return path;
}

static int write_state(const char *path, int state)
{
    FILE *f = fopen(path, "w");
    if (f == NULL)
        return 0;
    fputc(state ? '1' : '0', f);
    return fclose(f) == 0;
}

/* An existing name is opened and keeps its state. */
void *CreateEvent(void *attributes, int manual_reset, int initial_state, const char *name)
{
    char *path = event_path(name);
    if (access(path, F_OK) != 0 && !write_state(path, initial_state))
    {
        free(path);
        return NULL;
    }
    return path;
}

/* An unknown name gives no handle. */
void *OpenEvent(unsigned desired_access, int inherit_handle, const char *name)
{
    char *path = event_path(name);
    if (access(path, F_OK) != 0)
    {
        free(path);
        return NULL;
    }
    return path;
}

unsigned WaitForSingleObject(void *handle, unsigned milliseconds)
{
    for (unsigned waited = 0;; waited += 10)
    {
        FILE *f = fopen(handle, "r");
        int state = f ? fgetc(f) : EOF;
        if (f)
            fclose(f);
        if (state == '1')
            return WAIT_OBJECT_0;
        if (waited >= milliseconds)
            return WAIT_TIMEOUT;
        usleep(10000);
    }
}

int SetEvent(void *handle)
{
    return write_state(handle, 1);
}

int ResetEvent(void *handle)
{
    return write_state(handle, 0);
}

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}
