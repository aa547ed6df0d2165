/* Stand-in (stubs/) for the three kernel32.dll functions the SAP classes call (lstrlen, RtlFillMemory,
 * GetLocaleInfo); Mono is pointed at it by the <dllmap> in Zallavel.Software.ETL.EXT.dll.config. */
#include <string.h>
#include <stdint.h>

int lstrlen(const char *s) { return s ? (int)strlen(s) : 0; }

void RtlFillMemory(void *dst, int len, unsigned char fill) { memset(dst, fill, len); }

/* LOCALE_SENGCOUNTRY (0x1002) and the rest: an empty answer, as for an unknown locale */
int GetLocaleInfo(int locale, int type, uint16_t *data, int size)
{
    if (data && size > 0) data[0] = 0;
    return 0;
}
