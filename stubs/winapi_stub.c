/*
 * Stand-in, not part of the program: the Windows entry points that a run of TAInstaller.exe
 * meets without a guard before a job's own logic: the kernel32/user32 console calls at the
 * start of Program.Run (GetConsoleWindow, AllocConsole, ShowWindow) and the advapi32 token
 * query of VersionManager.ExecutePreSteps (CommonHelperLibrary's ElevatedProcessVerifier), and
 * the three msi.dll entry points of NativeMethods.cs, which answer from a plain list of the
 * products installed (see below).
 * Windows itself is not rebuilt; under Mono, where those DLLs do not exist, this library
 * answers as a Windows machine without a console window would, with root as the elevated user.
 * Mono loads it for those names through the dllmap entries of stubs/TAInstaller.exe.config and
 * stubs/CommonHelperLibrary.dll.config; TAInstaller.csproj builds it beside TAInstaller.exe
 * when the build machine is not Windows.
 */

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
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

/*
 * Windows Installer (msi.dll). The products installed are the lines of the text file that the
 * environment variable TAINSTALLER_MSI_PRODUCTS names, one product a line:
 * "<upgrade code> <product code> <version>". Without the variable, the file or a line, the
 * answers are those of a Windows machine without that product. Strings are UTF-16.
 */
typedef unsigned short wchar16;

static void narrow(const wchar16 *wide, char *text, size_t size)
{
	size_t i = 0;
	for (; wide && wide[i] && i + 1 < size; i++)
	{
		text[i] = (char)wide[i];
	}
	text[i] = 0;
}

static void widen(const char *text, wchar16 *wide, size_t size)
{
	size_t i = 0;
	for (; text[i] && i + 1 < size; i++)
	{
		wide[i] = (unsigned char)text[i];
	}
	wide[i] = 0;
}

/* The index-th listed product whose upgrade code (field 0) or product code (field 1) is code. */
static int find_product(const wchar16 *code, int field, unsigned int index, char *product, char *version)
{
	char wanted[64], line[512], upgrade[64];
	const char *list = getenv("TAINSTALLER_MSI_PRODUCTS");
	FILE *file = list ? fopen(list, "r") : NULL;
	int found = 0;
	if (!file)
	{
		return 0;
	}
	narrow(code, wanted, sizeof(wanted));
	while (!found && fgets(line, sizeof(line), file))
	{
		found = sscanf(line, "%63s %63s %63s", upgrade, product, version) == 3 && strcasecmp(field ? product : upgrade, wanted) == 0 && index-- == 0;
	}
	fclose(file);
	return found;
}

/* ERROR_NO_MORE_ITEMS (259) past the last related product; the buffer holds 39 characters. */
unsigned int MsiEnumRelatedProducts(const wchar16 *upgradeCode, unsigned int reserved, unsigned int index, wchar16 *productBuffer)
{
	char product[64], version[64];
	(void)reserved;
	if (!find_product(upgradeCode, 0, index, product, version))
	{
		return 259;
	}
	widen(product, productBuffer, 39);
	return 0;
}

/* INSTALLSTATE_DEFAULT (5) for a listed product, else INSTALLSTATE_UNKNOWN (-1). */
int MsiQueryProductState(const wchar16 *productCode)
{
	char product[64], version[64];
	return find_product(productCode, 1, 0, product, version) ? 5 : -1;
}

/* VersionString only; ERROR_UNKNOWN_PRODUCT (1605), ERROR_UNKNOWN_PROPERTY (1608), ERROR_MORE_DATA (234). */
unsigned int MsiGetProductInfo(const wchar16 *productCode, const wchar16 *property, wchar16 *value, unsigned int *valueLength)
{
	char product[64], version[64], name[64];
	unsigned int length;
	if (!find_product(productCode, 1, 0, product, version))
	{
		return 1605;
	}
	narrow(property, name, sizeof(name));
	if (strcmp(name, "VersionString") != 0)
	{
		return 1608;
	}
	length = (unsigned int)strlen(version);
	if (*valueLength <= length)
	{
		*valueLength = length;
		return 234;
	}
	widen(version, value, length + 1);
	*valueLength = length;
	return 0;
}
