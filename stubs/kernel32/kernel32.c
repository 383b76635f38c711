/*
 * Stand-in for the two kernel32 calls that DetachedProcess makes, CreateProcess and CloseHandle,
 * so that the launcher can start a client on a machine without Windows. Built by gcc as a shared
 * object named kernel32.dll, which .NET loads from the app's folder or LD_LIBRARY_PATH.
 *
 * CreateProcess splits the UTF-16 command line by the rules that DetachedProcess.QuoteArgument
 * writes for, starts the application in the given directory with /dev/null as its standard handles
 * and no other inherited descriptors, and fills in the process id. An image that begins with "MZ"
 * can only be a .NET one here, so it runs under `dotnet`; anything else is executed directly.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

extern char **environ;

typedef struct {
    intptr_t process_handle, thread_handle;
    uint32_t process_id, thread_id;
} process_information;

/* Converts a NUL-terminated UTF-16 string to a new UTF-8 one. */
static char *to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F));
            *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/*
 * Splits a command line into argv, whose words are stored after the pointers. The first word ends
 * at the next quote if it starts with one, else at white space. After it, 2n backslashes before a
 * quote give n backslashes and the quote opens or closes quoting; 2n+1 give n backslashes and a
 * literal quote; other backslashes are literal, and white space outside quotes ends a word.
 */
static char **split(const char *line)
{
    size_t count = 0, length = strlen(line), slots = length / 2 + 2;
    const char *in = line;
    char **argv = malloc(slots * sizeof *argv + 2 * length + 2);
    if (!argv) return NULL;
    char *out = (char *)(argv + slots);
    argv[count++] = out;
    if (*in == '"') {
        for (in++; *in && *in != '"'; ) *out++ = *in++;
        if (*in) in++;
    } else {
        while (*in && *in != ' ' && *in != '\t') *out++ = *in++;
    }
    *out++ = 0;
    for (;;) {
        while (*in == ' ' || *in == '\t') in++;
        if (!*in) break;
        argv[count++] = out;
        int quoted = 0;
        while (*in && (quoted || (*in != ' ' && *in != '\t'))) {
            size_t slashes = 0;
            while (*in == '\\') { slashes++; in++; }
            if (*in == '"') {
                for (size_t i = 0; i < slashes / 2; i++) *out++ = '\\';
                if (slashes % 2) *out++ = '"';
                else quoted = !quoted;
                in++;
            } else {
                while (slashes--) *out++ = '\\';
                if (*in && (quoted || (*in != ' ' && *in != '\t'))) *out++ = *in++;
            }
        }
        *out++ = 0;
    }
    argv[count] = NULL;
    return argv;
}

/* True when the file starts with the "MZ" of a PE image; errno tells why it could not be read. */
static int is_pe_image(const char *path, int *error)
{
    char magic[2] = {0};
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) { *error = errno; return 0; }
    ssize_t n = read(fd, magic, 2);
    close(fd);
    *error = 0;
    return n == 2 && magic[0] == 'M' && magic[1] == 'Z';
}

int CreateProcess(const uint16_t *application, const uint16_t *command, intptr_t process_attributes,
                  intptr_t thread_attributes, int inherit_handles, uint32_t flags, intptr_t environment,
                  const uint16_t *directory, void *startup, process_information *information)
{
    (void)process_attributes; (void)thread_attributes; (void)inherit_handles; (void)flags;
    (void)environment; (void)startup;
    char *app = to_utf8(application), *line = to_utf8(command), *dir = directory ? to_utf8(directory) : NULL;
    char **argv = line ? split(line) : NULL, **dotnet_argv = NULL;
    int error = app && argv && (!directory || dir) ? 0 : ENOMEM;
    pid_t pid = 0;
    int pe = error ? 0 : is_pe_image(app, &error);
    if (!error && pe) {
        size_t count = 0;
        while (argv[count]) count++;
        dotnet_argv = malloc((count + 2) * sizeof *dotnet_argv);
        if (!dotnet_argv) error = ENOMEM;
        else {
            dotnet_argv[0] = "dotnet";
            dotnet_argv[1] = app;
            memcpy(dotnet_argv + 2, argv + 1, count * sizeof *argv);
        }
    }
    if (!error) {
        posix_spawn_file_actions_t actions;
        posix_spawn_file_actions_init(&actions);
        if (dir) posix_spawn_file_actions_addchdir_np(&actions, dir);
        posix_spawn_file_actions_addopen(&actions, 0, "/dev/null", O_RDONLY, 0);
        posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
        posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", O_WRONLY, 0);
        posix_spawn_file_actions_addclosefrom_np(&actions, 3);
        error = pe ? posix_spawnp(&pid, "dotnet", &actions, NULL, dotnet_argv, environ)
                   : posix_spawn(&pid, app, &actions, NULL, argv, environ);
        posix_spawn_file_actions_destroy(&actions);
    }
    free(dotnet_argv); free(argv); free(line); free(app); free(dir);
    if (error) { errno = error; return 0; }
    information->process_handle = pid;
    information->thread_handle = pid;
    information->process_id = (uint32_t)pid;
    information->thread_id = (uint32_t)pid;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    (void)handle;
    return 1;
}
