/*
 * Stand-in for the two kernel32 calls that JalveTor.Memory makes (VirtualAlloc, VirtualFree),
 * for Mono on Linux, where there is no kernel32. JalveTor.dll.config maps kernel32.dll to this
 * library. Flags and protection are taken as given: every block is zeroed, readable and writable.
 */
#include <stdlib.h>

void *VirtualAlloc(void *address, int size, int type, int protect)
{
    return calloc(1, (size_t)size);
}

int VirtualFree(void *address, int size, int freeType)
{
    free(address);
    return 1;
}
