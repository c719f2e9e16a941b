/* Stand-in for vJoy's native installer library (vJoyInstall.dll): the driver is not here, so the
   reload it would ask for is only reported. On Windows vJoy's own SDK file takes its place. */
#include <stdio.h>

void refresh_vjoy_specific(unsigned short Revision)
{
    fprintf(stderr, "vJoy driver reloads for revision 0x%04x\n", Revision);
}
