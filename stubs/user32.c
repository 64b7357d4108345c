/* Stand-in for Windows' user32.dll, for running the launcher under Mono: only the call it makes
   before any window opens. There is nothing to scale on this host, so it just reports success. */
int SetProcessDPIAware(void) { return 1; }
