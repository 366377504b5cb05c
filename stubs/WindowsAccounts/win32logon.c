/* Stands in for the Windows sign-in and handle calls of the network folder connector (advapi32
   LogonUser, kernel32 CloseHandle, netapi32 NetGetDCName and NetApiBufferFree) on Linux: a local
   account of this computer signs in, and its logon token is its user id, which Mono's
   WindowsIdentity.Impersonate switches the effective user to. The password is not checked. The
   superuser gets no token (user id 0 is no handle), as a service account cannot sign in
   interactively. This computer belongs to no domain, so there is no domain controller. */
#include <pwd.h>
#include <stddef.h>
#include <stdint.h>

int LogonUser(const char *user, const char *domain, const char *password, int logonType, int logonProvider, intptr_t *token)
{
	struct passwd *account = user ? getpwnam(user) : NULL;
	*token = 0;
	if (account == NULL || account->pw_uid == 0)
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
