/*
 * Stand-in, not part of the program: the Windows kernel32/user32 console entry points that
 * TAInstaller.exe calls without a guard at the start of Program.Run (GetConsoleWindow,
 * AllocConsole, ShowWindow). Windows itself is not rebuilt; under Mono, where those DLLs do
 * not exist, this library answers as a Windows machine without a console window would.
 * Mono loads it for those names through the dllmap entries of stubs/TAInstaller.exe.config;
 * TAInstaller.csproj builds it beside TAInstaller.exe when the build machine is not Windows.
 */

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
