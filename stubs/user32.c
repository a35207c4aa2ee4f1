/*
 * Stand-in for Windows' user32.dll, built only off Windows with cc into libuser32.so beside each
 * program, where Mono finds it for [DllImport("user32.dll")]. Every user32 function the programs
 * declare gives a plain result: no other windows are found, messages and settings are accepted.
 */
#include <stdint.h>

int DestroyIcon(intptr_t icon) { return 1; }
unsigned RegisterWindowMessageW(const uint16_t *name) { return 0xC000; }
int ChangeWindowMessageFilterEx(intptr_t hwnd, unsigned message, unsigned action, intptr_t status) { return 1; }
int EnumWindows(intptr_t callback, intptr_t param) { return 1; }
int GetWindowTextW(intptr_t hwnd, uint16_t *text, int max_count) { if (max_count > 0) text[0] = 0; return 0; }
int IsWindowVisible(intptr_t hwnd) { return 0; }
int GetWindowRect(intptr_t hwnd, int32_t *rect) { return 0; }
int PostMessageW(intptr_t hwnd, unsigned message, intptr_t wparam, intptr_t lparam) { return 1; }
int SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int width, int height, unsigned flags) { return 1; }
int SetProcessDpiAwarenessContext(intptr_t context) { return 1; }
