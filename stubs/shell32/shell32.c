/*
 * Stand-in for the Windows shell's shell32.dll, for running the installer under Mono on Linux.
 * FileAssociations calls SHChangeNotify to tell the shell that file associations changed; there
 * is no Windows shell here to tell, so the call returns at once. Built with gcc as libshell32.so
 * next to ZenleNix.exe in the test output (see tests/ZenleNix.Tests/ZenleNix.Tests.csproj).
 */
void SHChangeNotify(int eventId, unsigned int flags, const void *item1, const void *item2)
{
    (void)eventId;
    (void)flags;
    (void)item1;
    (void)item2;
}
