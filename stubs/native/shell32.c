/* Stand-in for Windows' shell32.dll under Mono (built as libshell32.so beside the assemblies).
   SHGetKnownFolderPath reports failure, so the caller keeps its own fallback folder. */
#define E_FAIL 0x80004005

unsigned int SHGetKnownFolderPath(const void *folderId, unsigned int flags, void *token, void **path)
{
    *path = 0;
    return E_FAIL;
}
