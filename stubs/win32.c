/* Stand-in for Windows: the user32.dll and kernel32.dll functions PrinoRel imports, for Mono on
 * Linux, where no such libraries exist. The build compiles this file into libuser32.so and
 * libkernel32.so beside PrinoRel.exe. Each function does nothing and returns its success value,
 * so the program goes on where Windows would; capture exclusion, layered alpha, system cursors
 * and the keyboard hook have no effect here. */
#include <stdint.h>

static char handle_token[2];

int SetWindowDisplayAffinity(void *window, uint32_t affinity) { return 1; }
int SetLayeredWindowAttributes(void *window, uint32_t color_key, uint8_t alpha, uint32_t flags) { return 1; }
void *CreateCursor(void *instance, int hot_x, int hot_y, int width, int height, const uint8_t *and_mask, const uint8_t *xor_mask) { return &handle_token[0]; }
int SetSystemCursor(void *cursor, uint32_t id) { return 1; }
int DestroyCursor(void *cursor) { return 1; }
int SystemParametersInfo(uint32_t action, uint32_t parameter, void *value, uint32_t flags) { return 1; }
void *SetWindowsHookEx(int id, void *callback, void *module, uint32_t thread_id) { return &handle_token[1]; }
int UnhookWindowsHookEx(void *hook) { return 1; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t message, intptr_t data) { return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int message, intptr_t w_param, intptr_t l_param) { return 0; }
void *GetModuleHandle(const void *module_name) { return &handle_token[0]; }
