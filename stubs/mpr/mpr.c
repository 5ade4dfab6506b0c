/* Stand-in for the Windows networking API mpr.dll, built as libmpr.so.
   This machine has no network drives: no local path maps to a UNC name, and no
   network connection can be made. */
#define ERROR_NO_NETWORK 1222
#define ERROR_NOT_CONNECTED 2250

int WNetGetUniversalName(const void *localPath, int infoLevel, void *buffer, int *bufferSize)
{
    return ERROR_NOT_CONNECTED;
}

int WNetAddConnection2A(void *netResource, const char *password, const char *userName, int flags)
{
    return ERROR_NO_NETWORK;
}
