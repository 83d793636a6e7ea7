/*
 * Stand-in for the native network solver VikingConfig.dll (not in the repo, and not to be had):
 * only its entry point adv_solve, as vCalc's hydraulicCalculation calls it by P/Invoke. No solver
 * stands behind it: it reads and writes nothing, says so on stderr, and returns -1, which vCalc
 * reports as "Calculations did not run" (eNoCalc).
 */
#include <stdio.h>

typedef struct SolveData {
    int method;
    double target_max;
    double target_min;
    int thread; /* a C# bool, marshalled as a 4-byte BOOL */
} SolveData;

int adv_solve(int iterations, const char *vdb, SolveData data)
{
    fprintf(stderr, "VikingConfig stand-in: no solver is present (method %d, %d iterations, %s)\n",
            data.method, iterations, vdb ? vdb : "(no project)");
    return -1;
}
