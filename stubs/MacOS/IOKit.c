/* Stand-in for macOS IOKit: only the platform expert device (entry 1) has IOPlatformUUID, this machine's /etc/machine-id
   in UUID form; a match of any other class gives another service. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *IOServiceMatching(const char *name) { return strdup(name); }

unsigned IOServiceGetMatchingService(unsigned masterPort, void *matching)
{
    unsigned entry = strcmp(matching, "IOPlatformExpertDevice") == 0 ? 1 : 2;
    free(matching);
    return entry;
}

void *IORegistryEntryCreateCFProperty(unsigned entry, const char *key, void *allocator, unsigned options)
{
    char id[33];
    char *uuid;
    FILE *file = fopen("/etc/machine-id", "r");
    if (file == NULL || entry != 1 || strcmp(key, "IOPlatformUUID") != 0 || fscanf(file, "%32s", id) != 1 || strlen(id) != 32) {
        if (file != NULL)
            fclose(file);
        return NULL;
    }
    fclose(file);
    uuid = malloc(37);
    snprintf(uuid, 37, "%.8s-%.4s-%.4s-%.4s-%.12s", id, id + 8, id + 12, id + 16, id + 20);
    return uuid;
}

int IOObjectRelease(unsigned object) { return 0; }
