/*
 * Stand-in for the Windows App Runtime loader (Microsoft.WindowsAppRuntime.dll), for the tests on
 * Linux only. The program's module initializer calls WindowsAppRuntime_EnsureIsLoaded when the
 * assembly loads; there is no Windows App Runtime here, so this answers success and loads nothing.
 * The test build compiles it with gcc into the test output under the Windows name.
 */
int WindowsAppRuntime_EnsureIsLoaded(void)
{
    return 0;
}
