/* Stand-in for Windows' user32.dll with its one entry the agent calls, ExitWindowsEx (log off
 * the session). There is no Windows session here: it accepts the request as Windows does and
 * logs nothing off. The build compiles it with gcc into the install folder as user32.dll. */
int ExitWindowsEx(unsigned int flags, unsigned int reason)
{
    (void)flags;
    (void)reason;
    return 1;
}
