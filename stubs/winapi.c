/* Stand-in for the two Windows API calls the report service makes (user32 MoveWindow,
   kernel32 SetEnvironmentVariable), mapped in by ZENVIVEL.ReportService.dll.config. */
#include <stdlib.h>

int MoveWindow(void *hwnd, int left, int top, int width, int height, int repaint)
{
    return 1;
}

int SetEnvironmentVariable(const char *name, const char *value)
{
    return setenv(name, value, 1) == 0;
}
