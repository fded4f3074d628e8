/*
 * Stand-in for Kernel32.dll under Mono: db2nmpcfg's one Windows call, SetEnvironmentVariable,
 * done with setenv (unsetenv for a null value) on this process's environment. The build compiles
 * it into libkernel32.so beside db2nmpcfg.exe, and the exe's config maps Kernel32.dll to it.
 */
#include <stdlib.h>

/* Nonzero on success, as the Windows call returns. */
int SetEnvironmentVariable(const char *name, const char *value)
{
    int rc = (value == NULL) ? unsetenv(name) : setenv(name, value, 1);
    return rc == 0;
}
