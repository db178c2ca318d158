/* Stand-in for the one kernel32.dll entry that Mono lacks and Setup's --run mode calls:
 * AttachConsole (attach to the parent's console). A Mono process already writes to the console
 * it was started from, so there is nothing to attach: it reports success as Windows does.
 * The build compiles it with gcc into bin/setup/libevvador-kernel32.so; Setup's config maps
 * AttachConsole there with a Mono dllmap. */
int AttachConsole(int processId)
{
    (void)processId;
    return 1;
}
