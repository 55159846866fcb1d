/*
 * Stand-in, not part of the program: the Windows entry points that a run of TAInstaller.exe
 * meets without a guard before a job's own logic: the kernel32/user32 console calls at the
 * start of Program.Run (GetConsoleWindow, AllocConsole, ShowWindow) and the advapi32 token
 * query of VersionManager.ExecutePreSteps (CommonHelperLibrary's ElevatedProcessVerifier).
 * Windows itself is not rebuilt; under Mono, where those DLLs do not exist, this library
 * answers as a Windows machine without a console window would, with root as the elevated user.
 * Mono loads it for those names through the dllmap entries of stubs/TAInstaller.exe.config and
 * stubs/CommonHelperLibrary.dll.config; TAInstaller.csproj builds it beside TAInstaller.exe
 * when the build machine is not Windows.
 */

#include <string.h>
#include <unistd.h>

/* No console window is attached to the process. */
void *GetConsoleWindow(void)
{
	return 0;
}

/* A console can be allocated; output still goes to the process's standard streams. */
int AllocConsole(void)
{
	return 1;
}

/* The window was not visible before the call. */
int ShowWindow(void *window, int showCommand)
{
	(void)window;
	(void)showCommand;
	return 0;
}

/* The process token can be opened; the handle stands for the calling process. */
int OpenProcessToken(void *process, unsigned int desiredAccess, void **token)
{
	(void)process;
	(void)desiredAccess;
	*token = (void *)1;
	return 1;
}

/* TokenElevation (20) only: elevated when the process runs as root. */
int GetTokenInformation(void *token, int informationClass, void *information, unsigned int length, unsigned int *returnLength)
{
	unsigned int elevated = geteuid() == 0;
	(void)token;
	if (informationClass != 20 || length < sizeof(elevated))
	{
		return 0;
	}
	memcpy(information, &elevated, sizeof(elevated));
	*returnLength = sizeof(elevated);
	return 1;
}

/* Token handles hold nothing to release. */
int CloseHandle(void *handle)
{
	(void)handle;
	return 1;
}
