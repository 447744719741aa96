/* Stand-in for the Windows functions that the program calls from user32.dll and kernel32.dll (WINAPI.cs,
 * Program.cs), built by src/WindowsFormsApplication1.csproj when not on Windows and mapped to those DLL
 * names by the <dllmap> entries of src/App.config. There is no Windows desktop and no console to allocate:
 * the calls succeed, the standard handles are the standard file descriptors, and there is no window. */
#include <stdint.h>

int SetProcessDPIAware(void) { return 1; }

int AllocConsole(void) { return 1; }

int FreeConsole(void) { return 1; }

intptr_t GetStdHandle(int std)
{
    switch (std) {
    case -10: return 0;
    case -11: return 1;
    case -12: return 2;
    default: return -1;
    }
}

intptr_t GetForegroundWindow(void) { return 0; }

int GetWindowText(intptr_t window, uint16_t *text, int count)
{
    if (count > 0)
        text[0] = 0;
    return 0;
}
