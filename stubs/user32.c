/* Stand-in for the one call that Engine makes into Windows' user32.dll, which Mono lacks.
   Windows would reload or resize the system cursors; here the call is only reported on
   standard error and succeeds. Built as libuser32.so beside Program.exe by stubs/start. */
#include <stdio.h>

int SystemParametersInfoW(unsigned action, unsigned param, void *value, unsigned flags)
{
    fprintf(stderr, "SystemParametersInfoW action=0x%04x param=%u value=%lu flags=%u\n",
            action, param, (unsigned long)value, flags);
    return 1;
}
