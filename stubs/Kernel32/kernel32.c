/*
 * Stand-in for the one Kernel32.dll export that Mindscape's TimeUtils calls, for machines that
 * have no Windows API. Built as a shared library named Kernel32.dll beside every program that
 * loads 004, so the project's own DllImport stays as written.
 * The counter it describes is CLOCK_MONOTONIC in 100 ns units, the frequency Windows reports.
 */
#include <stdint.h>

int QueryPerformanceFrequency(int64_t *frequency)
{
    if (!frequency)
        return 0;
    *frequency = 10000000;
    return 1;
}
