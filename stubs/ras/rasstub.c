/*
 * Stand-in for the Windows networking services that TunnelRat calls through P/Invoke:
 * rasapi32.dll (RAS: dial-up and VPN connections), SENSAPI (IsDestinationReachable) and
 * WININET (InternetGetConnectedState). TunnelRat.exe.config maps those names onto this library.
 *
 * The phonebook is a plain text file named by the environment variable RASPHONE, read again on
 * every call; one section per entry:
 *   [Office VPN]
 *   Type=vpn                 vpn or modem
 *   Host=vpn.office.test     the entry's host (szLocalPhoneNumber)
 *   ServerIP=127.0.0.1       what a dial gives
 *   ClientIP=127.0.0.2
 *   User=alice               the account the server accepts (an empty field accepts anything)
 *   Password=secret
 *   Domain=
 *   SavedUser=alice          the credentials saved with the entry
 *   SavedPassword=secret
 *   SavedDomain=
 *   Online=1                 0: the server is down
 * The structs follow Mono's marshalling of Ras.cs, where CharSet.Auto strings are one byte a
 * character.
 */
#include <ifaddrs.h>
#include <net/if.h>
#include <netdb.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_BUFFER_TOO_SMALL 603
#define ERROR_CANNOT_FIND_PHONEBOOK_ENTRY 623
#define ERROR_NO_ANSWER 678
#define ERROR_AUTHENTICATION_FAILURE 691
#define RASCS_Connected 0x2000
#define RASET_Phone 1
#define RASET_Vpn 2
#define RASCM_UserName 1
#define RASCM_Password 2
#define RASCM_Domain 4
#define INTERNET_CONNECTION_LAN 2
#define INTERNET_CONNECTION_OFFLINE 32
#define INTERNET_RAS_INSTALLED 16
#define MAX_ENTRIES 64

#pragma pack(push, 4)
typedef struct {
	int32_t dwSize;
	char szEntryName[257];
	char szPhoneNumber[129];
	char szCallbackNumber[129];
	char szUserName[257];
	char szPassword[257];
	char szDomain[16];
} RASDIALPARAMS;
#pragma pack(pop)

typedef struct {
	int32_t dwSize;
	void *hrasconn;
	char szEntryName[257];
	char szDeviceType[17];
	char szDeviceName[129];
	char szPhonebook[260];
	int32_t dwSubEntry;
} RASCONN;

typedef struct {
	int32_t dwSize;
	int32_t rasconnstate;
	int32_t dwError;
	char szDeviceType[17];
	char szDeviceName[129];
	char szPhoneNumber[129];
} RASCONNSTATUS;

typedef struct {
	uint32_t dwSize;
	uint32_t dwMask;
	char szUserName[257];
	char szPassword[257];
	char szDomain[16];
} RASCREDENTIALS;

typedef struct {
	int32_t dwSize;
	char szDeviceType[17];
	char szDeviceName[129];
} RASDEVINFO;

typedef struct {
	int32_t dwSize;
	char szEntryName[257];
	int32_t dwFlags;
	char szPhonebookPath[261];
} RASENTRYNAME;

typedef struct {
	uint32_t dwSize;
	uint32_t dwError;
	char szIpAddress[16];
	char szServerIpAddress[16];
} RASPPPIP;

typedef struct {
	uint32_t dwSize, dwfOptions, dwCountryID, dwCountryCode;
	char szAreaCode[11];
	char szLocalPhoneNumber[129];
	uint32_t dwAlternateOffset;
	uint8_t ipaddr[5][4];
	uint32_t dwFrameSize, dwfNetProtocols, dwFramingProtocol;
	char szScript[260];
	char szAutodialDll[260];
	char szAutodialFunc[260];
	char szDeviceType[17];
	char szDeviceName[129];
	char szX25PadType[33];
	char szX25Address[201];
	char szX25Facilities[201];
	char szX25UserData[201];
	uint32_t dwChannels, dwReserved1, dwReserved2, dwSubEntries, dwDialMode, dwDialExtraPercent,
		dwDialExtraSampleSeconds, dwHangUpExtraPercent, dwHangUpExtraSampleSeconds,
		dwIdleDisconnectSeconds, dwType, dwEncryptionType, dwCustomAuthKey;
	struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } guidId;
	char szCustomDialDll[260];
	uint32_t dwVpnStrategy, dwfOptions2, dwfOptions3;
	char szDnsSuffix[256];
	uint32_t dwTcpWindowSize;
	char szPrerequisitePbk[260];
	char szPrerequisiteEntry[257];
	uint32_t dwRedialCount, dwRedialPause;
} RASENTRY;

/* One phonebook entry. */
typedef struct {
	char name[257], type[17], host[129], serverip[16], clientip[16];
	char user[257], password[257], domain[16];
	char saveduser[257], savedpassword[257], saveddomain[16];
	int online;
} ENTRY;

/* One live connection. */
typedef struct {
	void *handle;
	ENTRY entry;
} CONN;

static CONN conns[MAX_ENTRIES];
static int nconns = 0;
static intptr_t nexthandle = 0x100;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void copy(char *dst, size_t size, const char *src)
{
	snprintf(dst, size, "%s", src ? src : "");
}

static const char *device_name(const ENTRY *e)
{
	return strcmp(e->type, "vpn") == 0 ? "WAN Miniport (VPN)" : "Standard Modem";
}

/* Reads the phonebook named by RASPHONE; a missing file is an empty phonebook. */
static int load_phonebook(ENTRY *entries)
{
	const char *path = getenv("RASPHONE");
	FILE *f = path ? fopen(path, "r") : NULL;
	char line[1024];
	int n = 0;
	ENTRY *e = NULL;

	if (f == NULL)
		return 0;
	while (fgets(line, sizeof line, f)) {
		char *end = line + strlen(line);
		char *value;
		while (end > line && (end[-1] == '\n' || end[-1] == '\r' || end[-1] == ' '))
			*--end = '\0';
		if (line[0] == '[' && end > line && end[-1] == ']' && n < MAX_ENTRIES) {
			end[-1] = '\0';
			e = &entries[n++];
			memset(e, 0, sizeof *e);
			e->online = 1;
			copy(e->name, sizeof e->name, line + 1);
			continue;
		}
		value = strchr(line, '=');
		if (e == NULL || value == NULL)
			continue;
		*value++ = '\0';
		if (strcmp(line, "Type") == 0) copy(e->type, sizeof e->type, value);
		else if (strcmp(line, "Host") == 0) copy(e->host, sizeof e->host, value);
		else if (strcmp(line, "ServerIP") == 0) copy(e->serverip, sizeof e->serverip, value);
		else if (strcmp(line, "ClientIP") == 0) copy(e->clientip, sizeof e->clientip, value);
		else if (strcmp(line, "User") == 0) copy(e->user, sizeof e->user, value);
		else if (strcmp(line, "Password") == 0) copy(e->password, sizeof e->password, value);
		else if (strcmp(line, "Domain") == 0) copy(e->domain, sizeof e->domain, value);
		else if (strcmp(line, "SavedUser") == 0) copy(e->saveduser, sizeof e->saveduser, value);
		else if (strcmp(line, "SavedPassword") == 0) copy(e->savedpassword, sizeof e->savedpassword, value);
		else if (strcmp(line, "SavedDomain") == 0) copy(e->saveddomain, sizeof e->saveddomain, value);
		else if (strcmp(line, "Online") == 0) e->online = atoi(value);
	}
	fclose(f);
	return n;
}

static int find_entry(const char *name, ENTRY *found)
{
	ENTRY entries[MAX_ENTRIES];
	int n = load_phonebook(entries);
	for (int i = 0; i < n; i++) {
		if (name && strcmp(entries[i].name, name) == 0) {
			*found = entries[i];
			return 1;
		}
	}
	return 0;
}

/* Index of the live connection with this handle, or -1; called under lock. */
static int find_conn(void *handle)
{
	for (int i = 0; i < nconns; i++)
		if (conns[i].handle == handle)
			return i;
	return -1;
}

/* An account field that the server sets must be matched. */
static int differs(const char *account, const char *given)
{
	return account[0] != '\0' && strcmp(account, given) != 0;
}

int RasDial(void *extensions, const char *phonebook, RASDIALPARAMS *params, int notifiertype, void *notifier, void **handle)
{
	ENTRY e;
	if (!find_entry(params->szEntryName, &e))
		return ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
	if (!e.online) {
		sleep(1);
		return ERROR_NO_ANSWER;
	}
	if (differs(e.user, params->szUserName) || differs(e.password, params->szPassword) || differs(e.domain, params->szDomain))
		return ERROR_AUTHENTICATION_FAILURE;
	pthread_mutex_lock(&lock);
	if (nconns == MAX_ENTRIES) {
		pthread_mutex_unlock(&lock);
		return ERROR_NO_ANSWER;
	}
	conns[nconns].handle = (void *)nexthandle++;
	conns[nconns].entry = e;
	*handle = conns[nconns++].handle;
	pthread_mutex_unlock(&lock);
	return SUCCESS;
}

int RasGetConnectStatus(void *handle, RASCONNSTATUS *status)
{
	int rc = ERROR_INVALID_HANDLE;
	pthread_mutex_lock(&lock);
	int i = find_conn(handle);
	if (i >= 0) {
		status->rasconnstate = RASCS_Connected;
		status->dwError = 0;
		copy(status->szDeviceType, sizeof status->szDeviceType, conns[i].entry.type);
		copy(status->szDeviceName, sizeof status->szDeviceName, device_name(&conns[i].entry));
		copy(status->szPhoneNumber, sizeof status->szPhoneNumber, conns[i].entry.host);
		rc = SUCCESS;
	}
	pthread_mutex_unlock(&lock);
	return rc;
}

int RasHangUp(void *handle)
{
	int rc = ERROR_INVALID_HANDLE;
	pthread_mutex_lock(&lock);
	int i = find_conn(handle);
	if (i >= 0) {
		conns[i] = conns[--nconns];
		rc = SUCCESS;
	}
	pthread_mutex_unlock(&lock);
	return rc;
}

/* Writes the text of a code as UTF-16, as the Unicode RasGetErrorString does. */
int RasGetErrorString(unsigned int code, uint16_t *buffer, int size)
{
	char text[128];
	int i;
	switch (code) {
	case ERROR_INVALID_HANDLE: copy(text, sizeof text, "The handle is invalid."); break;
	case ERROR_BUFFER_TOO_SMALL: copy(text, sizeof text, "The buffer is too small."); break;
	case ERROR_CANNOT_FIND_PHONEBOOK_ENTRY: copy(text, sizeof text, "The phonebook entry was not found."); break;
	case ERROR_NO_ANSWER: copy(text, sizeof text, "The remote computer did not answer."); break;
	case ERROR_AUTHENTICATION_FAILURE: copy(text, sizeof text, "The user name or password is not valid."); break;
	default: snprintf(text, sizeof text, "RAS error %u", code); break;
	}
	for (i = 0; text[i] != '\0' && i < size - 1; i++)
		buffer[i] = (unsigned char)text[i];
	buffer[i] = 0;
	return SUCCESS;
}

/* Room for count structs of size bytes in *lpcb; else the size needed. */
static int fits(int *lpcb, int count, size_t size)
{
	if ((size_t)*lpcb >= count * size)
		return 1;
	*lpcb = (int)(count * size);
	return 0;
}

int RasEnumConnections(RASCONN *conn, int *lpcb, int *count)
{
	int rc = ERROR_BUFFER_TOO_SMALL;
	pthread_mutex_lock(&lock);
	*count = nconns;
	if (fits(lpcb, nconns, sizeof *conn)) {
		for (int i = 0; i < nconns; i++) {
			conn[i].dwSize = sizeof *conn;
			conn[i].hrasconn = conns[i].handle;
			copy(conn[i].szEntryName, sizeof conn[i].szEntryName, conns[i].entry.name);
			copy(conn[i].szDeviceType, sizeof conn[i].szDeviceType, conns[i].entry.type);
			copy(conn[i].szDeviceName, sizeof conn[i].szDeviceName, device_name(&conns[i].entry));
			copy(conn[i].szPhonebook, sizeof conn[i].szPhonebook, getenv("RASPHONE"));
			conn[i].dwSubEntry = 1;
		}
		rc = SUCCESS;
	}
	pthread_mutex_unlock(&lock);
	return rc;
}

int RasEnumDevices(RASDEVINFO *dev, int *lpcb, int *count)
{
	ENTRY entries[MAX_ENTRIES];
	int n = load_phonebook(entries);
	*count = n;
	if (!fits(lpcb, n, sizeof *dev))
		return ERROR_BUFFER_TOO_SMALL;
	for (int i = 0; i < n; i++) {
		dev[i].dwSize = sizeof *dev;
		copy(dev[i].szDeviceType, sizeof dev[i].szDeviceType, entries[i].type);
		copy(dev[i].szDeviceName, sizeof dev[i].szDeviceName, device_name(&entries[i]));
	}
	return SUCCESS;
}

int RasEnumEntries(const char *reserved, const char *phonebook, RASENTRYNAME *names, int *lpcb, int *count)
{
	ENTRY entries[MAX_ENTRIES];
	int n = load_phonebook(entries);
	*count = n;
	if (!fits(lpcb, n, sizeof *names))
		return ERROR_BUFFER_TOO_SMALL;
	for (int i = 0; i < n; i++) {
		names[i].dwSize = sizeof *names;
		copy(names[i].szEntryName, sizeof names[i].szEntryName, entries[i].name);
		names[i].dwFlags = 0;
		copy(names[i].szPhonebookPath, sizeof names[i].szPhonebookPath, getenv("RASPHONE"));
	}
	return SUCCESS;
}

int RasGetEntryProperties(const char *phonebook, const char *name, RASENTRY *entry, uint32_t *lpcb, uint8_t *devinfo, uint32_t *devinfosize)
{
	ENTRY e;
	if (!find_entry(name, &e))
		return ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
	entry->dwType = strcmp(e.type, "vpn") == 0 ? RASET_Vpn : RASET_Phone;
	copy(entry->szDeviceType, sizeof entry->szDeviceType, e.type);
	copy(entry->szDeviceName, sizeof entry->szDeviceName, device_name(&e));
	copy(entry->szLocalPhoneNumber, sizeof entry->szLocalPhoneNumber, e.host);
	return SUCCESS;
}

int RasGetCredentials(const char *phonebook, const char *name, RASCREDENTIALS *creds)
{
	ENTRY e;
	if (!find_entry(name, &e))
		return ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
	copy(creds->szUserName, sizeof creds->szUserName, e.saveduser);
	copy(creds->szPassword, sizeof creds->szPassword, e.savedpassword);
	copy(creds->szDomain, sizeof creds->szDomain, e.saveddomain);
	creds->dwMask = (e.saveduser[0] ? RASCM_UserName : 0) | (e.savedpassword[0] ? RASCM_Password : 0) | (e.saveddomain[0] ? RASCM_Domain : 0);
	return SUCCESS;
}

unsigned int RasGetProjectionInfo(void *handle, unsigned int projection, RASPPPIP *ip, unsigned int *size)
{
	int rc = ERROR_INVALID_HANDLE;
	pthread_mutex_lock(&lock);
	int i = find_conn(handle);
	if (i >= 0) {
		ip->dwError = 0;
		copy(ip->szIpAddress, sizeof ip->szIpAddress, conns[i].entry.clientip);
		copy(ip->szServerIpAddress, sizeof ip->szServerIpAddress, conns[i].entry.serverip);
		rc = SUCCESS;
	}
	pthread_mutex_unlock(&lock);
	return rc;
}

/* SENSAPI: the server of an entry that is down does not answer; any name that resolves does. */
int IsDestinationReachable(const char *destination, void *qocinfo)
{
	ENTRY entries[MAX_ENTRIES];
	struct addrinfo *info;
	int n = load_phonebook(entries);
	if (destination == NULL)
		return 0;
	for (int i = 0; i < n; i++)
		if (!entries[i].online && strcmp(entries[i].serverip, destination) == 0)
			return 0;
	if (getaddrinfo(destination, NULL, NULL, &info) != 0)
		return 0;
	freeaddrinfo(info);
	return 1;
}

/* WININET: connected over a LAN while any network interface is up. */
int InternetGetConnectedState(int *flags, int reserved)
{
	struct ifaddrs *addrs, *a;
	int up = 0;
	if (getifaddrs(&addrs) == 0) {
		for (a = addrs; a != NULL; a = a->ifa_next)
			if (a->ifa_flags & IFF_UP)
				up = 1;
		freeifaddrs(addrs);
	}
	/* This library is the remote access service, so it is installed. */
	*flags = (up ? INTERNET_CONNECTION_LAN : INTERNET_CONNECTION_OFFLINE) | INTERNET_RAS_INSTALLED;
	return up;
}
