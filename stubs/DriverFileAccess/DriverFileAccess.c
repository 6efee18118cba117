/* Stand-in for the file-system driver's DLL: see DriverFileAccess.h. */
#define _GNU_SOURCE
#include "DriverFileAccess.h"

#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* Each close ends the filters started before it, even when the port is opened again at once. */
static volatile int generation;

int OpenCommunicationPort(void)
{
    return mkfifo(DRIVER_EVENT_FIFO, 0666) == 0 || errno == EEXIST;
}

void CloseCommunicationPort(void)
{
    generation++;
}

/* A UTF-16 copy of a UTF-8 text, for the callback's LPWStr parameters. */
static char16_t *to_utf16(const char *text)
{
    size_t in_left = strlen(text), out_left = in_left * sizeof(char16_t);
    char16_t *utf16 = calloc(in_left + 1, sizeof(char16_t));
    char *in = (char *)text, *out = (char *)utf16;
    iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
    iconv(convert, &in, &in_left, &out, &out_left);
    iconv_close(convert);
    return utf16;
}

static void dispatch(char *line, driver_callback callback)
{
    char *field[5] = { "", "", "", "", "" };
    for (int i = 0; i < 5 && line != NULL; i++)
        field[i] = strsep(&line, "\t");
    char16_t *path = to_utf16(field[2]), *renamed = to_utf16(field[3]), *session = to_utf16(field[4]);
    callback(strtoull(field[0], NULL, 10), path, renamed, atoi(field[1]), session);
    free(path);
    free(renamed);
    free(session);
}

void InitialiseIRPMessageFilter(driver_callback callback)
{
    /* Read and write, so that the FIFO neither blocks the open nor ends when a writer closes it. */
    int fifo = open(DRIVER_EVENT_FIFO, O_RDWR);
    if (fifo < 0)
        return;
    char buffer[4096];
    size_t used = 0;
    for (int started = generation;;) {
        struct pollfd wait = { fifo, POLLIN, 0 };
        int ready = poll(&wait, 1, 200);
        /* Checked before reading: after a close, what is waiting is left for the next filter. */
        if (started != generation)
            break;
        if (ready <= 0)
            continue;
        ssize_t got = read(fifo, buffer + used, sizeof buffer - 1 - used);
        if (got <= 0)
            continue;
        used += got;
        char *start = buffer, *end;
        while ((end = memchr(start, '\n', buffer + used - start)) != NULL) {
            *end = '\0';
            dispatch(start, callback);
            start = end + 1;
        }
        used -= start - buffer;
        memmove(buffer, start, used);
        if (used == sizeof buffer - 1)
            used = 0; /* a line longer than the buffer is dropped */
    }
    close(fifo);
}

int SetBlackListProcessId(const uint64_t *process_ids)
{
    FILE *blacklist = fopen(DRIVER_BLACKLIST_FILE, "w");
    if (blacklist == NULL)
        return 0;
    for (; *process_ids != 0; process_ids++)
        fprintf(blacklist, "%llu\n", (unsigned long long)*process_ids);
    fclose(blacklist);
    return 1;
}
