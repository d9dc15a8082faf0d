/* Stand-in for kernel32.dll: GlobalAlloc, the one call Nsis7zHandler makes of it. */
#include <stdlib.h>
#include <string.h>

void *GlobalAlloc(unsigned int flags, size_t bytes)
{
	void *memory = malloc(bytes);
	if (memory && (flags & 0x40))
	{
		memset(memory, 0, bytes);
	}
	return memory;
}
