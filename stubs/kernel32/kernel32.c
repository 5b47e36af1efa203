/*
 * Stand-in for the three calls of Windows' kernel32 that MelneTra's PcapService makes to learn
 * whether the capture assemblies are there: SetErrorMode, LoadLibrary and FreeLibrary. Windows is
 * a host these machines lack. LoadLibrary hands out a handle when the file exists (nothing is
 * loaded: the assemblies are managed code, which .NET loads itself); FreeLibrary releases it.
 * Built by tests/run.sh with gcc as libkernel32.so, where .NET's probing finds it.
 */
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static unsigned int error_mode;

unsigned int SetErrorMode(unsigned int mode)
{
	unsigned int previous = error_mode;
	error_mode = mode;
	return previous;
}

void *LoadLibrary(const char *file_name)
{
	if (file_name == NULL || access(file_name, F_OK) != 0)
		return NULL;
	return strdup(file_name);
}

int FreeLibrary(void *module)
{
	if (module == NULL)
		return 0;
	free(module);
	return 1;
}
