/* Stand-in for Windows' user32.dll message queue, which is part of the host system and not
 * rebuilt. Built as libuser32.so on Linux so that ProgressDialog's DllImports resolve under Mono:
 * PeekMessage reports an empty queue (Mono's Windows Forms runs its own message loop),
 * TranslateMessage and DispatchMessage do nothing. */

int PeekMessage(void *msg, int hwnd, int filterMin, int filterMax, int removeMsg)
{
    return 0;
}

int TranslateMessage(void *msg)
{
    return 0;
}

int DispatchMessage(void *msg)
{
    return 0;
}
