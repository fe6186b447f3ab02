/* The TPM stand-in's state file, shared with the managed stand-ins
   (stubs/TrustedPlatformManager/TpmState.cs): TPM_STATE_FILE, else $HOME/.tpm-standin/state,
   one "name=value" line each. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const char *tpm_state_file(char *buf, size_t size)
{
	const char *file = getenv("TPM_STATE_FILE");
	const char *home = getenv("HOME");

	if (file != NULL && *file != '\0')
		return file;
	snprintf(buf, size, "%s/.tpm-standin/state", home ? home : "");
	return buf;
}

/* The number kept under name, or dflt (a new TPM's value) when the file or line is missing. */
static int tpm_state_int(const char *name, int dflt)
{
	char path[4096], line[512];
	size_t n = strlen(name);
	int value = dflt;
	FILE *f = fopen(tpm_state_file(path, sizeof path), "r");

	if (f == NULL)
		return dflt;
	while (fgets(line, sizeof line, f) != NULL)
		if (strncmp(line, name, n) == 0 && line[n] == '=')
			value = atoi(line + n + 1);
	fclose(f);
	return value;
}
