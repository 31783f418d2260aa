/*
 * Stand-in for the kernel32 and user32 functions that NativeMethods declares, for running the
 * program under Mono on POSIX. Pipes are file descriptors made and opened again by Mono's own
 * System.IO.MonoIO (through its embedding API), so that SafeFileHandle.Close closes them. A
 * process handle points at a record kept here until CloseHandle, CreateProcess is fork/exec
 * through /bin/sh with the STARTUPINFO handles as the child's standard streams and the child in a
 * process group of its own, a thread reaps each child and keeps its exit code, Ctrl+C is SIGINT to
 * the child's group and the last input time is the X server's idle time. Windows messages are not
 * taken by Mono's windows: SendMessage returns 0.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

#define STILL_ACTIVE 259
#define STARTF_USESTDHANDLES 0x100

typedef struct
{
    intptr_t hProcess, hThread;
    int dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

typedef struct
{
    uint32_t cb;
    void *lpReserved, *lpDesktop, *lpTitle;
    uint32_t dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    uint16_t wShowWindow, cbReserved2;
    void *lpReserved2;
    intptr_t hStdInput, hStdOutput, hStdError;
} STARTUPINFO;

typedef struct
{
    uint32_t cbSize, dwTime;
} LASTINPUTINFO;

typedef struct child
{
    pid_t pid;
    int exited, closed;
    uint32_t exitCode;
    struct child *next;
} child_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t exited = PTHREAD_COND_INITIALIZER;
static child_t *children, *attached;

/* Mono's embedding API, found in the mono executable that loads this library. */
extern void *mono_get_corlib(void) __attribute__((weak));
extern void *mono_domain_get(void) __attribute__((weak));
extern void *mono_class_from_name(void *image, const char *space, const char *name) __attribute__((weak));
extern void *mono_method_desc_new(const char *name, int includeNamespace) __attribute__((weak));
extern void *mono_method_desc_search_in_class(void *desc, void *klass) __attribute__((weak));
extern void mono_method_desc_free(void *desc) __attribute__((weak));
extern void *mono_runtime_invoke(void *method, void *object, void **params, void **exception) __attribute__((weak));
extern void *mono_string_new(void *domain, const char *text) __attribute__((weak));
extern void *mono_object_unbox(void *object) __attribute__((weak));

/* Calls the static method of System.IO.MonoIO that the signature names and returns its result. */
static void *mono_io(const char *signature, void **params)
{
    void *desc = mono_method_desc_new(signature, 1);
    void *monoIO = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
    void *result = mono_runtime_invoke(mono_method_desc_search_in_class(desc, monoIO), NULL, params, NULL);
    mono_method_desc_free(desc);
    return result;
}

/* Frees a record once its child has been reaped and its handle closed; called under the lock. */
static void release(child_t *child)
{
    child_t **link = &children;
    if (!child->exited || !child->closed)
        return;
    while (*link != child)
        link = &(*link)->next;
    *link = child->next;
    free(child);
}

static void *reap(void *arg)
{
    child_t *child = arg;
    int status;
    while (waitpid(child->pid, &status, 0) < 0 && errno == EINTR)
        ;
    pthread_mutex_lock(&lock);
    child->exitCode = WIFEXITED(status) ? (uint32_t)WEXITSTATUS(status) : 128 + (uint32_t)WTERMSIG(status);
    child->exited = 1;
    pthread_cond_broadcast(&exited);
    release(child);
    pthread_mutex_unlock(&lock);
    return NULL;
}

int CreatePipe(intptr_t *readPipe, intptr_t *writePipe, void *attributes, uint32_t size)
{
    int32_t error;
    void *params[] = {readPipe, writePipe, &error};
    mono_io(":CreatePipe(intptr&,intptr&,System.IO.MonoIOError&)", params);
    return error == 0;
}

intptr_t GetCurrentProcess(void)
{
    return -1;
}

/* The copy is the same pipe end opened again through /proc, as a descriptor of Mono's own. */
int DuplicateHandle(intptr_t sourceProcess, intptr_t source, intptr_t targetProcess, intptr_t *target,
                    uint32_t access, int inherit, uint32_t options)
{
    char path[32];
    int32_t mode = 3, share = 3, fileOptions = 0, error; /* FileMode.Open, FileShare.ReadWrite */
    int32_t fileAccess = (fcntl((int)source, F_GETFL) & O_ACCMODE) == O_RDONLY ? 1 : 2;
    snprintf(path, sizeof path, "/proc/self/fd/%d", (int)source);
    void *params[] = {mono_string_new(mono_domain_get(), path), &mode, &fileAccess, &share, &fileOptions, &error};
    *target = *(intptr_t *)mono_object_unbox(mono_io(
        ":Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)",
        params));
    return error == 0;
}

intptr_t GetStdHandle(int which)
{
    return -10 - which; /* STD_INPUT_HANDLE -10 is 0, -11 is 1, -12 is 2 */
}

int CreateProcess(const char *application, const char *commandLine, void *processAttributes,
                  void *threadAttributes, int inheritHandles, uint32_t flags, void *environment,
                  const char *currentDirectory, STARTUPINFO *startupInfo, PROCESS_INFORMATION *info)
{
    child_t *child = calloc(1, sizeof(child_t));
    pthread_t thread;
    sigset_t all;
    char *command = malloc(strlen(commandLine) + 6);
    strcpy(command, "exec ");
    strcat(command, commandLine);
    pid_t pid = fork();
    if (pid < 0)
    {
        free(command);
        free(child);
        return 0;
    }
    if (pid == 0)
    {
        setpgid(0, 0);
        if (startupInfo->dwFlags & STARTF_USESTDHANDLES)
        {
            dup2((int)startupInfo->hStdInput, 0);
            dup2((int)startupInfo->hStdOutput, 1);
            dup2((int)startupInfo->hStdError, 2);
        }
        close_range(3, ~0U, 0);
        if (currentDirectory != NULL && chdir(currentDirectory) != 0)
            _exit(127);
        signal(SIGINT, SIG_DFL);
        signal(SIGPIPE, SIG_DFL);
        sigemptyset(&all);
        sigprocmask(SIG_SETMASK, &all, NULL);
        execl("/bin/sh", "sh", "-c", command, (char *)NULL);
        _exit(127);
    }
    free(command);
    setpgid(pid, pid);
    child->pid = pid;
    child->exitCode = STILL_ACTIVE;
    pthread_mutex_lock(&lock);
    child->next = children;
    children = child;
    pthread_mutex_unlock(&lock);
    pthread_create(&thread, NULL, reap, child);
    pthread_detach(thread);
    info->hProcess = (intptr_t)child;
    info->hThread = 0;
    info->dwProcessId = pid;
    info->dwThreadId = 0;
    return 1;
}

/* Only process and thread handles come here; the thread handle is 0 and is not kept. */
int CloseHandle(intptr_t handle)
{
    child_t *child;
    pthread_mutex_lock(&lock);
    for (child = children; child != NULL && child != (child_t *)handle; child = child->next)
        ;
    if (child != NULL)
    {
        child->closed = 1;
        release(child);
    }
    pthread_mutex_unlock(&lock);
    return child != NULL;
}

int GetExitCodeProcess(intptr_t process, uint32_t *exitCode)
{
    child_t *child = (child_t *)process;
    pthread_mutex_lock(&lock);
    *exitCode = child->exited ? child->exitCode : STILL_ACTIVE;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Only the processes started here have a console, and only while they run. */
int AttachConsole(uint32_t processId)
{
    pthread_mutex_lock(&lock);
    for (child_t *child = children; child != NULL; child = child->next)
        if (child->pid == (pid_t)processId && !child->exited)
            attached = child;
    pthread_mutex_unlock(&lock);
    return attached != NULL;
}

int FreeConsole(void)
{
    attached = NULL;
    return 1;
}

int SetConsoleCtrlHandler(void *handler, int add)
{
    return 1;
}

/* SIGINT to the attached child's group, then up to 2000 ms for it to end. */
int GenerateConsoleCtrlEvent(uint32_t ctrlEvent, uint32_t processGroupId)
{
    struct timespec until;
    if (attached == NULL || kill(-attached->pid, SIGINT) != 0)
        return 0;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 2;
    pthread_mutex_lock(&lock);
    while (!attached->exited && pthread_cond_timedwait(&exited, &lock, &until) == 0)
        ;
    pthread_mutex_unlock(&lock);
    return 1;
}

int PeekNamedPipe(intptr_t pipe, void *buffer, uint32_t bufferSize, uint32_t *bytesRead,
                  uint32_t *totalBytesAvailable, uint32_t *bytesLeftThisMessage)
{
    int available = 0;
    if (ioctl((int)pipe, FIONREAD, &available) != 0)
        return 0;
    *totalBytesAvailable = (uint32_t)available;
    return 1;
}

int ReadFile(intptr_t file, void *buffer, uint32_t toRead, uint32_t *read_, void *overlapped)
{
    ssize_t n = read((int)file, buffer, toRead);
    if (n < 0)
        return 0;
    *read_ = (uint32_t)n;
    return 1;
}

intptr_t SendMessage(void *window, uint32_t message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

int GetLastInputInfo(LASTINPUTINFO *info)
{
    static Display *display;
    XScreenSaverInfo saver;
    struct timespec now;
    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL)
        return 0;
    if (!XScreenSaverQueryInfo(display, DefaultRootWindow(display), &saver))
        return 0;
    clock_gettime(CLOCK_MONOTONIC, &now);
    info->dwTime = (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000 - saver.idle);
    return 1;
}
