/* Stands in for the Windows sign-in and handle calls of the network folder connector (advapi32
   LogonUser, kernel32 CloseHandle, netapi32 NetGetDCName and NetApiBufferFree) on Linux: a local
   account of this computer signs in, and its logon token is its user id, which Mono's
   WindowsIdentity.Impersonate switches the effective user to. The password is checked against
   the stand-in's own account list, win32logon.accounts beside this library (the format of
   /etc/shadow: name and crypt hash); an account not listed there cannot sign in. The superuser
   gets no token (user id 0 is no handle), as a service account cannot sign in interactively.
   This computer belongs to no domain, so there is no domain controller. */
#define _GNU_SOURCE
#include <crypt.h>
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <pwd.h>
#include <shadow.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Whether the account list beside this library holds the user with this password's hash. */
static int PasswordMatches(const char *user, const char *password)
{
	Dl_info library;
	char library_path[PATH_MAX], path[PATH_MAX], line[1024];
	struct spwd entry, *found;
	struct crypt_data *data;
	const char *hash;
	int matches = 0;
	FILE *accounts;
	if (password == NULL || !dladdr((void *)PasswordMatches, &library))
		return 0;
	snprintf(library_path, sizeof library_path, "%s", library.dli_fname);
	snprintf(path, sizeof path, "%s/win32logon.accounts", dirname(library_path));
	if ((accounts = fopen(path, "r")) == NULL)
		return 0;
	/* Reentrant calls: sessions may sign in on several threads at once. */
	data = calloc(1, sizeof *data);
	while (data != NULL && !matches && fgetspent_r(accounts, &entry, line, sizeof line, &found) == 0)
		matches = strcmp(found->sp_namp, user) == 0 && (hash = crypt_r(password, found->sp_pwdp, data)) != NULL && strcmp(hash, found->sp_pwdp) == 0;
	free(data);
	fclose(accounts);
	return matches;
}

int LogonUser(const char *user, const char *domain, const char *password, int logonType, int logonProvider, intptr_t *token)
{
	struct passwd *account = user ? getpwnam(user) : NULL;
	*token = 0;
	if (account == NULL || account->pw_uid == 0 || !PasswordMatches(user, password))
		return 0;
	*token = (intptr_t)account->pw_uid;
	return 1;
}

int CloseHandle(intptr_t handle)
{
	/* A user id holds nothing open. */
	return handle != 0;
}

int NetGetDCName(const void *serverName, const void *domainName, void **buffer)
{
	*buffer = NULL;
	return 2453; /* NERR_DCNotFound */
}

int NetApiBufferFree(void *buffer)
{
	return 0;
}
