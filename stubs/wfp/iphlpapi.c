/*
 * Stand-in for iphlpapi.dll (IP Helper): only ConvertInterfaceAliasToLuid, which
 * SolvaDor.Core.Windows.InterfaceLuid imports. The interfaces it knows are the tunnels the
 * wireguard.exe stand-in has installed ($SOLVADOR_DATA_DIR/wireguard-stub/<alias>.json); any other
 * alias fails, as on Windows. A LUID is laid out as Windows does (interface type in the top 16 bits,
 * the index from bit 24): type IF_TYPE_PROP_VIRTUAL, the index taken from the tunnel file, so it
 * stays the same while the tunnel is installed. The alias is UTF-16 (CharSet.Unicode).
 * Build: stubs/wfp/build.sh (iphlpapi.dll.so, found by .NET through LD_LIBRARY_PATH=stubs/wfp).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_INVALID_PARAMETER 87u
#define IF_TYPE_PROP_VIRTUAL 53ull

uint32_t ConvertInterfaceAliasToLuid(const uint16_t *alias, uint64_t *luid)
{
    char name[33], path[4096];
    const char *root = getenv("SOLVADOR_DATA_DIR");
    size_t n = 0;
    struct stat info;
    if (alias == NULL || luid == NULL || root == NULL)
        return ERROR_INVALID_PARAMETER;
    /* Tunnel names are 1 to 32 of the characters the wireguard.exe stand-in accepts. */
    for (; alias[n] != 0; n++) {
        uint16_t c = alias[n];
        if (n == 32 || c > 127 || !((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || strchr("_=+.-", c)))
            return ERROR_INVALID_PARAMETER;
        name[n] = (char)c;
    }
    name[n] = 0;
    snprintf(path, sizeof path, "%s/wireguard-stub/%s.json", root, name);
    if (stat(path, &info) != 0)
        return ERROR_INVALID_PARAMETER;
    *luid = (IF_TYPE_PROP_VIRTUAL << 48) | (((uint64_t)info.st_ino & 0xFFFFFF) << 24);
    return 0;
}
