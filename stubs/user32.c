/* Stand-in for Windows' user32.dll under Mono, with the one function that Setup.cs calls. */
#include <stddef.h>

/* There are no Win32 windows under Mono, so no window is ever found. */
void *FindWindowW(const void *cls, const void *name)
{
    return NULL;
}
