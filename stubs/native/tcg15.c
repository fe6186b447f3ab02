/* Stand-in for tcg15.dll, the TPM status library: reads the TPM stand-in's state (tpm_state.h),
   the same the managed platform manager stand-in keeps. Each returns a Win32 BOOL. */
#include "tpm_state.h"

int isEnabled(void) { return tpm_state_int("enabled", 1); }
int isActivated(void) { return tpm_state_int("activated", 1); }
int isOwned(void) { return tpm_state_int("owned", 0); }
