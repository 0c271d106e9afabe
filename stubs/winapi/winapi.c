/* Stand-in, not Windows: the user32 and wintrust entry points that Mono lacks, for the program
 * run off Windows (mapped by OTCredGatewayManager.exe.config). None of them can do Windows' work
 * here, so each answers as Windows does when it cannot: PrintWindow could not print (the preview
 * falls back to DrawToBitmap), GetWindowDC has no device context (the text box skips its frame),
 * and WinVerifyTrust finds no trusted signature, so the payload check refuses every file. */
#include <stdint.h>

int PrintWindow(void *window, void *dc, unsigned int flags) { (void)window; (void)dc; (void)flags; return 0; }

void *GetWindowDC(void *window) { (void)window; return 0; }

int ReleaseDC(void *window, void *dc) { (void)window; (void)dc; return 0; }

/* TRUST_E_NOSIGNATURE: no signature was present in the subject. */
int32_t WinVerifyTrust(void *window, void *action, void *data) { (void)window; (void)action; (void)data; return (int32_t)0x800B0100u; }
