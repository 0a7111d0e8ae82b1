/* Windows stand-in (not the product): every Win32 entry point that the program and its tests
   import, forwarded with eight pointer-sized arguments to a managed function that Desktop.cs
   registers by name. Built once per DLL name (user32, kernel32, ...). */
#include <stdint.h>
#include <string.h>

typedef intptr_t (*call)(intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t);

#define NAMES \
    X(SetWinEventHook) X(UnhookWinEvent) X(SetWindowsHookExW) X(UnhookWindowsHookEx) X(CallNextHookEx) \
    X(GetModuleHandleW) X(GetCurrentThreadId) X(PostMessageW) X(PostThreadMessageW) X(GetAsyncKeyState) \
    X(WindowFromPoint) X(GetAncestor) X(IsZoomed) X(IsIconic) X(IsWindow) X(IsWindowVisible) X(GetWindow) \
    X(GetWindowLongPtrW) X(GetWindowThreadProcessId) X(SetPropW) X(GetPropW) X(RemovePropW) \
    X(DwmGetWindowAttribute) X(EnumDisplayDevicesW) X(ShowWindow) X(SetWindowPos) X(SetForegroundWindow) \
    X(SendMessageTimeoutW) X(GetDpiForWindow) X(GetWindowRect) X(GetCursorPos) X(GetClassNameW) \
    X(MonitorFromWindow) X(MonitorFromPoint) X(GetDpiForMonitor) X(GetScaleFactorForMonitor) X(IsWindowArranged) \
    X(OpenProcess) X(OpenProcessToken) X(GetTokenInformation) X(CloseHandle) X(RegisterWindowMessageW) \
    X(SetProcessDpiAwarenessContext) X(GetThreadDpiAwarenessContext) X(AreDpiAwarenessContextsEqual) \
    X(CryptProtectData) X(CryptUnprotectData) X(LocalFree)

#define X(name) static call to_##name; \
    intptr_t name(intptr_t a, intptr_t b, intptr_t c, intptr_t d, intptr_t e, intptr_t f, intptr_t g, intptr_t h) \
    { return to_##name(a, b, c, d, e, f, g, h); }
NAMES
#undef X

int shim_register(const char *name, call target)
{
#define X(n) if (!strcmp(name, #n)) { to_##n = target; return 1; }
    NAMES
#undef X
    return 0;
}
