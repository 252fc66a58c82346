/* Stand-in for the native host program, and for the two pointer calls of Windows' KERNEL32 that
 * the module imports: only the entry points that the module calls. */
#include <stdint.h>
#include <unistd.h>

static uintptr_t pointer_key;

__attribute__((constructor)) static void choose_pointer_key(void)
{
    pointer_key = ((uintptr_t)getpid() << 20) ^ (uintptr_t)&pointer_key;
}

void *EncodePointer(void *pointer)
{
    return (void *)((uintptr_t)pointer ^ pointer_key);
}

void *DecodePointer(void *pointer)
{
    return (void *)((uintptr_t)pointer ^ pointer_key);
}

/* The native part's shutdown: the stand-in holds nothing to release. */
void ShutdownNative(void)
{
}

/* A native object's first int is its live mark. */
int CheckNativeObject(const int *object)
{
    return object[0] != 0;
}

void DestroyNative(int *object)
{
    object[0] = 0;
}

/* The host's handler of a picker request: it takes one with a non-empty text. */
unsigned char HandlePickerRequest(void *owner, void *source, void *destination, const uint16_t *text)
{
    return text != 0 && text[0] != 0;
}
