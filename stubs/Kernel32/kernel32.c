/*
 * Stand-in for the one Kernel32.dll export that Mindscape's TimeUtils calls, for machines that
 * have no Windows API. Built as a shared library named Kernel32.dll beside every program that
 * loads Mindscape, so the project's own DllImport stays as written.
 * It reports the 100 ns counter unit (10 MHz) that Windows reports and the profiler's timestamps use.
 */
#include <stdint.h>

int QueryPerformanceFrequency(int64_t *frequency)
{
    if (!frequency)
        return 0;
    *frequency = 10000000;
    return 1;
}
