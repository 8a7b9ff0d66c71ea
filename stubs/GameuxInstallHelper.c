/*
 * Stand-in for GameuxInstallHelper.dll, the Windows helper over Game Explorer, Media Center and
 * the shell's rich saved-game handler, none of which exists off Windows. It exports the calls
 * that src/Program.cs makes and keeps each registration as one tab-separated line of a text file:
 * the path in the environment variable GAMEUX_STORE, else gameux.txt in the current folder.
 * src/RegisterGame.csproj compiles it to GameuxInstallHelper.dll.so when not building on Windows.
 */
#define _GNU_SOURCE
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define E_FAIL ((int)0x80004005)

typedef struct
{
    unsigned int Data1;
    unsigned short Data2, Data3;
    unsigned char Data4[8];
} GUID;

/* Writes a UTF-16 string as UTF-8. */
static void PutString(FILE *f, const char16_t *s)
{
    while (s && *s)
    {
        unsigned long c = *s++;
        if (c >= 0xD800 && c < 0xDC00 && *s >= 0xDC00 && *s < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*s++ - 0xDC00);
        }
        if (c < 0x80)
        {
            fputc(c, f);
        }
        else if (c < 0x800)
        {
            fputc(0xC0 | c >> 6, f);
            fputc(0x80 | (c & 0x3F), f);
        }
        else if (c < 0x10000)
        {
            fputc(0xE0 | c >> 12, f);
            fputc(0x80 | (c >> 6 & 0x3F), f);
            fputc(0x80 | (c & 0x3F), f);
        }
        else
        {
            fputc(0xF0 | c >> 18, f);
            fputc(0x80 | (c >> 12 & 0x3F), f);
            fputc(0x80 | (c >> 6 & 0x3F), f);
            fputc(0x80 | (c & 0x3F), f);
        }
    }
}

/*
 * Builds an entry from the fields that Format names ('s' text, 'w' UTF-16 string, 'g' GUID, 'd'
 * int), joined by tabs. Its first KeyFields fields are its key: every line of the store that
 * begins with them goes, and the entry is added unless it holds no more than its key. Returns 0,
 * or the failing HRESULT E_FAIL when the store cannot be written.
 */
static int Update(size_t KeyFields, const char *Format, ...)
{
    char *entry = NULL, *content = NULL, *line = NULL;
    size_t entryLength, keyLength = 0, contentLength, lineSize = 0, i;
    const char *path = getenv("GAMEUX_STORE");
    FILE *f = open_memstream(&entry, &entryLength), *kept;
    va_list args;

    va_start(args, Format);
    for (i = 0; Format[i]; i++)
    {
        if (Format[i] == 's')
        {
            fputs(va_arg(args, const char *), f);
        }
        else if (Format[i] == 'w')
        {
            PutString(f, va_arg(args, const char16_t *));
        }
        else if (Format[i] == 'd')
        {
            fprintf(f, "%d", va_arg(args, int));
        }
        else
        {
            const GUID *g = va_arg(args, const GUID *);
            fprintf(f, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->Data1, g->Data2, g->Data3,
                g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
        }
        fputc('\t', f);
        if (i + 1 == KeyFields)
        {
            fflush(f);
            keyLength = entryLength;
        }
    }
    va_end(args);
    fclose(f);

    if (!path || !*path)
    {
        path = "gameux.txt";
    }
    kept = open_memstream(&content, &contentLength);
    f = fopen(path, "r");
    while (f && getline(&line, &lineSize, f) > 0)
    {
        if (strncmp(line, entry, keyLength) != 0)
        {
            fputs(line, kept);
        }
    }
    if (f)
    {
        fclose(f);
    }
    if (KeyFields < strlen(Format))
    {
        entry[entryLength - 1] = '\n';
        fputs(entry, kept);
    }
    fclose(kept);
    free(line);
    free(entry);
    f = fopen(path, "w");
    if (!f)
    {
        free(content);
        return E_FAIL;
    }
    fwrite(content, 1, contentLength, f);
    free(content);
    return fclose(f) != 0 ? E_FAIL : 0;
}

int AddToGameExplorer(const char16_t *GdfBinaryPath, const char16_t *GameInstallPath, int InstallScope,
    const GUID *GameInstanceGuid)
{
    return Update(2, "sgdww", "GameExplorer", GameInstanceGuid, InstallScope, GdfBinaryPath, GameInstallPath);
}

int RemoveFromGameExplorer(const GUID *GameInstanceGuid)
{
    return Update(2, "sg", "GameExplorer", GameInstanceGuid);
}

int RegisterWithMediaCenter(const char16_t *GdfBinaryPath, const char16_t *GameInstallPath, int InstallScope,
    const char16_t *ExePath, const char16_t *CommandLineArgs, int UseRegisterMceApp)
{
    return Update(3, "swwdwwd", "MediaCenter", GameInstallPath, ExePath, InstallScope, GdfBinaryPath,
        CommandLineArgs, UseRegisterMceApp);
}

/* Media Center entries are found by install path and exe, whatever the scope. */
int UnRegisterWithMediaCenter(const char16_t *GameInstallPath, int InstallScope, const char16_t *ExePath,
    int UseRegisterMceApp)
{
    return Update(3, "sww", "MediaCenter", GameInstallPath, ExePath);
}

int CreateTask(int InstallScope, const GUID *GameInstanceGuid, int SupportTask, int TaskId,
    const char16_t *TaskName, const char16_t *LaunchPath, const char16_t *CommandLineArgs)
{
    return Update(4, "sgsddwww", "Task", GameInstanceGuid, SupportTask ? "support" : "play", TaskId,
        InstallScope, TaskName, LaunchPath, CommandLineArgs);
}

int RemoveTasks(const GUID *GameInstanceGuid)
{
    return Update(2, "sg", "Task", GameInstanceGuid);
}

int SetupRichSavedGames(const char16_t *SavedGameExtension, const char16_t *LaunchPath,
    const char16_t *CommandLineToLaunchSavedGame)
{
    return Update(2, "swww", "RichSavedGames", SavedGameExtension, LaunchPath, CommandLineToLaunchSavedGame);
}

int RemoveRichSavedGames(const char16_t *SavedGameExtension)
{
    return Update(2, "sw", "RichSavedGames", SavedGameExtension);
}
