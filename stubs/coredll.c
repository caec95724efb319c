/* Stand-in for coredll.dll, the Windows CE system library: the calls that Studio ADO Gateway's
   windows make. A named mutex is a locked file in the temporary folder, so it holds across
   processes; there are no icon resources, so the icon calls return 0. Built into libcoredll.so. */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <time.h>
#include <unistd.h>

#define ERROR_ALREADY_EXISTS 183
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define INFINITE 0xFFFFFFFF

typedef struct
{
  int fd;
  int owned;
} mutex_handle;

static int last_error;

/* The lock file's name is the mutex name, with '/' and characters past ASCII as '_'. */
void *CreateMutexW(void *attributes, int initialOwner, const uint16_t *name)
{
  char path[512];
  const char *dir = getenv("TMPDIR");
  size_t n = (size_t)snprintf(path, sizeof path, "%s/", dir && *dir ? dir : "/tmp");
  for (; name && *name && n < sizeof path - 6; name++)
    path[n++] = (*name < 128 && *name != '/') ? (char)*name : '_';
  strcpy(path + n, ".lock");

  int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
  if (fd < 0)
  {
    last_error = errno;
    return NULL;
  }
  mutex_handle *m = calloc(1, sizeof *m);
  m->fd = fd;
  last_error = 0;
  if (flock(fd, LOCK_EX | LOCK_NB) == 0)
  {
    if (initialOwner)
      m->owned = 1;
    else
      flock(fd, LOCK_UN);
  }
  else
    last_error = ERROR_ALREADY_EXISTS;
  return m;
}

int WaitForSingleObject(void *handle, unsigned int milliseconds)
{
  mutex_handle *m = handle;
  if (m == NULL)
    return (int)WAIT_FAILED;
  struct timespec pause = {0, 10 * 1000000};
  for (unsigned int waited = 0; !m->owned; waited += 10)
  {
    if (flock(m->fd, LOCK_EX | LOCK_NB) == 0)
      m->owned = 1;
    else if (milliseconds != INFINITE && waited >= milliseconds)
      return WAIT_TIMEOUT;
    else
      nanosleep(&pause, NULL);
  }
  return 0;
}

int ReleaseMutex(void *handle)
{
  mutex_handle *m = handle;
  if (m == NULL || !m->owned)
    return 0;
  m->owned = 0;
  return flock(m->fd, LOCK_UN) == 0;
}

int CloseHandle(void *handle)
{
  mutex_handle *m = handle;
  if (m == NULL)
    return 0;
  close(m->fd);
  free(m);
  return 1;
}

int GetLastError(void)
{
  return last_error;
}

/* NULL names the program itself. */
void *GetModuleHandle(const char *moduleName)
{
  return dlopen(moduleName, RTLD_LAZY | RTLD_NOLOAD);
}

void *LoadIcon(void *instance, const char *iconName)
{
  return NULL;
}

void *LoadImage(void *instance, const char *name, unsigned int type, int cx, int cy, unsigned int load)
{
  return NULL;
}
