/* Stand-in for the device's ServiceTagPlusPlus.dll: _GetServiceTag hands back, as a BSTR, the
   service tag that the person running the program sets in TORRITIX_SERVICE_TAG (NULL when unset). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

uint16_t *_GetServiceTag(void)
{
    const char *tag = getenv("TORRITIX_SERVICE_TAG");
    if (tag == NULL)
        return NULL;
    size_t length = strlen(tag);
    uint32_t *block = malloc(sizeof(uint32_t) + 2 * length + 2);
    block[0] = (uint32_t)(2 * length);
    uint16_t *text = (uint16_t *)(block + 1);
    for (size_t i = 0; i < length; i++)
        text[i] = (unsigned char)tag[i];
    text[length] = 0;
    return text;
}
