/* Stand-in for the native logging library Quarodor_ESC_Logging.dll that the parts call through
   [DllImport]. The char[] arguments arrive with neither a length nor a terminating NUL, so none of
   them is read: each entry point just returns. */

void _PrintEnter(const void *function, const void *formatstring) { }
void _PrintExit(const void *function, const void *formatstring) { }
void _Print(const void *function, const void *formatstring) { }
void _PrintError(const void *function, int linenumber, const void *formatstring) { }
