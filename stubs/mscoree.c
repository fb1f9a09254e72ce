/* Stand-in for mscoree.dll's GetCORSystemDirectory: the folder of this library, where ngen.exe
   lies, ending with '/', in the UTF-16 of an LPWStr. Only ASCII paths come out whole. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>

int GetCORSystemDirectory(unsigned short *buffer, int capacity, int *length)
{
    Dl_info info;
    int i, end;
    dladdr((void *)GetCORSystemDirectory, &info);
    end = strrchr(info.dli_fname, '/') + 1 - info.dli_fname;
    for (i = 0; i < end && i < capacity - 1; i++)
    {
        buffer[i] = (unsigned char)info.dli_fname[i];
    }
    buffer[i] = 0;
    *length = i + 1;
    return 0;
}
