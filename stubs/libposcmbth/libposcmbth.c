/*
 * Stand-in for the Posnet printer library (libposcmbth), which can't be had here: only the POS_*
 * functions that UtilsFiscal calls. Instead of driving a printer it writes each request it
 * receives, the command with its parameters (tab-separated), as the printer's paper would show
 * it, to a text file. Each request answers status 0, unless POS_StubSetStatus asked for another
 * status for one command (for tests). The build compiles it with gcc into libposcmbth.so beside
 * the program; on Windows the maker's libposcmbth.dll takes its place.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    char settings[256];
} device;

typedef struct {
    char command[64];
    char text[8192];
    unsigned int status;
} request;

static char paper_file[1024] = "posnet_paper.txt";
static char failing_command[64];
static unsigned int failing_status;
static char error_text[64];

static void print_line(const char *line)
{
    FILE *paper = fopen(paper_file, "a");
    if (paper) {
        fputs(line, paper);
        fputc('\n', paper);
        fclose(paper);
    }
}

/* Appends text, each newline (the parameter separator) turned into a tab. */
static void append(char *buffer, size_t size, const char *text)
{
    size_t length = strlen(buffer);
    for (; *text && length + 1 < size; text++)
        buffer[length++] = *text == '\n' ? '\t' : *text;
    buffer[length] = '\0';
}

/* Test control: where the paper is written. */
void POS_StubSetPaperFile(const char *path)
{
    snprintf(paper_file, sizeof paper_file, "%s", path);
}

/* Test control: requests of this command answer this status; a NULL command clears it. */
void POS_StubSetStatus(const char *command, unsigned int status)
{
    snprintf(failing_command, sizeof failing_command, "%s", command ? command : "");
    failing_status = status;
}

void *POS_CreateDeviceHandle(int deviceType)
{
    (void)deviceType;
    return calloc(1, sizeof(device));
}

void POS_SetDebugLevel(void *hGlobalDevice, unsigned int debugLevel)
{
    (void)hGlobalDevice;
    (void)debugLevel;
}

unsigned int POS_SetDeviceParam(void *hDevice, unsigned int paramCode, const char *paramValue)
{
    (void)paramCode;
    snprintf(((device *)hDevice)->settings, sizeof ((device *)hDevice)->settings, "%s", paramValue);
    return 0;
}

void *POS_OpenDevice(void *hGlobalDevice)
{
    char line[300];
    snprintf(line, sizeof line, "open\t%s", ((device *)hGlobalDevice)->settings);
    print_line(line);
    return hGlobalDevice;
}

unsigned int POS_CloseDevice(void *hLocalDevice)
{
    (void)hLocalDevice;
    print_line("close");
    return 0;
}

/* The handle is not freed, so that a call made on it after it was destroyed shows on the paper
 * instead of crashing the program. */
unsigned int POS_DestroyDeviceHandle(void *hGlobalDevice)
{
    (void)hGlobalDevice;
    return 0;
}

unsigned int POS_GetError(void *hLocalDevice)
{
    (void)hLocalDevice;
    return 0;
}

const char *POS_GetErrorString(unsigned int code, const char *lang)
{
    (void)lang;
    snprintf(error_text, sizeof error_text, "status %u", code);
    return error_text;
}

void *POS_CreateRequestEx(void *hLocalDevice, const char *command, const char *parameters)
{
    request *r = calloc(1, sizeof(request));
    (void)hLocalDevice;
    snprintf(r->command, sizeof r->command, "%s", command);
    append(r->text, sizeof r->text, command);
    if (parameters && *parameters) {
        append(r->text, sizeof r->text, "\n");
        append(r->text, sizeof r->text, parameters);
    }
    return r;
}

void *POS_CreateRequest(void *hLocalDevice, const char *command)
{
    return POS_CreateRequestEx(hLocalDevice, command, NULL);
}

unsigned int POS_PushRequestParam(void *hRequest, const char *name, const char *value)
{
    request *r = hRequest;
    append(r->text, sizeof r->text, "\n");
    append(r->text, sizeof r->text, name);
    append(r->text, sizeof r->text, ",");
    append(r->text, sizeof r->text, value);
    return 0;
}

unsigned int POS_PostRequest(void *hRequest, unsigned char mode)
{
    request *r = hRequest;
    (void)mode;
    print_line(r->text);
    r->status = strcmp(r->command, failing_command) == 0 ? failing_status : 0;
    return 0;
}

unsigned int POS_WaitForRequestCompleted(void *hRequest, unsigned int timeout)
{
    (void)hRequest;
    (void)timeout;
    return 0;
}

unsigned int POS_GetRequestStatus(void *hRequest)
{
    return ((request *)hRequest)->status;
}

unsigned int POS_DestroyRequest(void *hRequest)
{
    free(hRequest);
    return 0;
}
