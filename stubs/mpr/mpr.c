/*
 * Stand-in for mpr.dll, the Windows share API that SphinxLib's NasConnection calls. A share is
 * "connected" when its folder exists on this machine, read as Mono maps a UNC name with
 * MONO_IOMAP=all (\\host\share -> /host/share). Built by stubs/Stubs.csproj as libmpr.so.
 */
#include <stdint.h>
#include <sys/stat.h>

#define ERROR_BAD_NET_NAME 67

typedef struct
{
    int32_t scope;
    int32_t type;
    int32_t displayType;
    int32_t usage;
    const uint16_t *localName;
    const uint16_t *remoteName;
    const uint16_t *comment;
    const uint16_t *provider;
} NetResource;

int32_t WNetAddConnection2(const NetResource *netResource, const uint16_t *password, const uint16_t *userName, int32_t flags)
{
    char path[4096];
    int length = 0;
    const uint16_t *name = netResource->remoteName;
    struct stat info;

    (void)password;
    (void)userName;
    (void)flags;
    if (name == 0)
    {
        return ERROR_BAD_NET_NAME;
    }

    /* Backslashes read as slashes; the UNC's leading pair becomes the root. */
    for (; *name != 0 && length < (int)sizeof(path) - 1; name++)
    {
        char c = *name == '\\' ? '/' : (char)*name;
        if (c == '/' && length == 1 && path[0] == '/')
        {
            continue;
        }
        path[length++] = c;
    }
    path[length] = 0;

    return length > 0 && stat(path, &info) == 0 && S_ISDIR(info.st_mode) ? 0 : ERROR_BAD_NET_NAME;
}

int32_t WNetCancelConnection2(const uint16_t *name, int32_t flags, int32_t force)
{
    (void)name;
    (void)flags;
    (void)force;
    return 0;
}
