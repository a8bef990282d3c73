/* Stand-in for macOS IOKit: the platform expert's IOPlatformUUID is this machine's /etc/machine-id in UUID form. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *IOServiceMatching(const char *name) { return strdup(name); }

unsigned IOServiceGetMatchingService(unsigned masterPort, void *matching)
{
    free(matching);
    return 1;
}

void *IORegistryEntryCreateCFProperty(unsigned entry, const char *key, void *allocator, unsigned options)
{
    char id[33];
    char *uuid;
    FILE *file = fopen("/etc/machine-id", "r");
    if (file == NULL || strcmp(key, "IOPlatformUUID") != 0 || fscanf(file, "%32s", id) != 1 || strlen(id) != 32) {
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
