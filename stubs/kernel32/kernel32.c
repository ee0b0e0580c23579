/* Stand-in for the two KERNEL32.dll calls this module makes (EncodePointer, DecodePointer):
   a pointer is kept XOR-ed with a per-process cookie, so only DecodePointer gives it back. */
#include <stdint.h>

static uintptr_t cookie(void)
{
    static uintptr_t k;
    if (k == 0)
    {
        k = ((uintptr_t)&k * 2654435761u) | 1;
    }
    return k;
}

void* EncodePointer(void* p)
{
    return (void*)((uintptr_t)p ^ cookie());
}

void* DecodePointer(void* p)
{
    return (void*)((uintptr_t)p ^ cookie());
}
