/*
 * Stand-in for Windows Installer's msi.dll, built as libmsi.so for machines without Windows.
 * It exports the two functions that the setup calls, with UTF-16 strings as msi.dll takes them,
 * and answers from the text file named by MSI_STANDIN_PRODUCTS: one installed product a line,
 * "upgrade-code product-code version". Without the variable, no product is installed.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_SUCCESS 0
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

typedef uint16_t WCHAR;

static void to_ascii(const WCHAR *in, char *out, size_t size)
{
    size_t i = 0;
    while (in && in[i] && i + 1 < size) {
        out[i] = (char)in[i];
        i++;
    }
    out[i] = 0;
}

static void to_wide(const char *in, WCHAR *out)
{
    size_t i = 0;
    for (; in[i]; i++)
        out[i] = (WCHAR)(unsigned char)in[i];
    out[i] = 0;
}

/* Finds the index-th listed product whose column `key` (0 upgrade code, 1 product code) is
   `value`, and copies its product code and version. Returns 1 when found. */
static int find_product(int key, const char *value, uint32_t index, char *product, char *version)
{
    const char *path = getenv("MSI_STANDIN_PRODUCTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512], upgrade[128];
    int found = 0;

    if (!file)
        return 0;
    while (!found && fgets(line, sizeof line, file)) {
        if (sscanf(line, "%127s %127s %127s", upgrade, product, version) != 3)
            continue;
        if (strcasecmp(key == 0 ? upgrade : product, value) == 0 && index-- == 0)
            found = 1;
    }
    fclose(file);
    return found;
}

uint32_t MsiEnumRelatedProductsW(const WCHAR *upgradeCode, uint32_t reserved, uint32_t index, WCHAR *productBuffer)
{
    char code[128], product[128], version[128];

    (void)reserved;
    to_ascii(upgradeCode, code, sizeof code);
    if (!find_product(0, code, index, product, version))
        return ERROR_NO_MORE_ITEMS;
    to_wide(product, productBuffer);
    return ERROR_SUCCESS;
}

uint32_t MsiGetProductInfoW(const WCHAR *productCode, const WCHAR *property, WCHAR *valueBuffer, uint32_t *length)
{
    char code[128], name[128], product[128], version[128];
    uint32_t needed;

    to_ascii(productCode, code, sizeof code);
    to_ascii(property, name, sizeof name);
    if (!find_product(1, code, 0, product, version))
        return ERROR_UNKNOWN_PRODUCT;
    if (strcmp(name, "VersionString") != 0)
        return ERROR_UNKNOWN_PROPERTY;

    needed = (uint32_t)strlen(version);
    if (valueBuffer == NULL || *length <= needed) {
        *length = needed;
        return valueBuffer == NULL ? ERROR_SUCCESS : ERROR_MORE_DATA;
    }
    to_wide(version, valueBuffer);
    *length = needed;
    return ERROR_SUCCESS;
}
