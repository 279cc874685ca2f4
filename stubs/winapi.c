/* Stand-in for the few Windows functions whose answer on Linux is known, so that the program's
 * own code can run under Mono. It is not Windows: every function not listed here stays missing,
 * and a call to it fails as it should. stubs/run builds it and maps kernel32.dll to it.
 *
 * GetCurrentPackageFullName: this process has no package identity (APPMODEL_ERROR_NO_PACKAGE).
 */
#include <stdint.h>

#define APPMODEL_ERROR_NO_PACKAGE 15700

int32_t GetCurrentPackageFullName(uint32_t *length, uint16_t *name)
{
    (void)name;
    if (length) *length = 0;
    return APPMODEL_ERROR_NO_PACKAGE;
}
