/*
 * Registers or unregisters one fixed game with Windows Game Explorer and Media Center by calling a
 * native helper library through P/Invoke. Main parses dash options and then runs either
 * InstallGame or UninstallGame. InstallGame adds the game, registers it with Media Center,
 * optionally sets up a rich saved-game extension and creates three tasks. UninstallGame removes
 * those registrations in a different order. Both paths share the constant instance GUID and an
 * install location built from the Program Files folder. Every native status goes through
 * Marshal.ThrowExceptionForHR, so the first failing step throws, later steps never run, and Main
 * reports the message.
 */
using System;
using System.Linq;
using System.IO;

namespace RegisterGame
{
    /// <summary>
    /// Sent to the native helper as a plain int. Numbering starts at 1, so CurrentUser is 2 and
    /// AllUsers is 3. Code in this file only ever passes CurrentUser or AllUsers.
    /// </summary>
    public enum GameInstallScope
    {

        NotInstalled = 1,

        CurrentUser,

        AllUsers
    }


    /// <summary>
    /// Thin P/Invoke wrappers over GameuxInstallHelper.dll. With CharSet.Auto, LPTStr strings are
    /// marshalled as Unicode on NT-based Windows. Each call returns an HRESULT from the native
    /// side, negative on failure.
    /// </summary>
    public static class GameuxInstallHelper
    {
        /// <summary>
        /// Adds the game described by GdfBinaryPath. The GUID goes by ref, so the native side can
        /// both read it and write it back, and InstallGame keeps using whatever value it holds
        /// afterward.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("GameuxInstallHelper.dll",
CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int AddToGameExplorer
            (
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                  string GdfBinaryPath,
                                  [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                  string GameInstallPath,
                                  GameInstallScope InstallScope,
                                   ref Guid GameInstanceGuid
            );


          /// <summary>
          /// ExePath and CommandLineArgs say what Media Center launches. UseRegisterMceApp is
          /// marshalled as a 4-byte Win32 BOOL rather than a 1-byte value.
          /// </summary>
          [System.Runtime.InteropServices.DllImport("GameuxInstallHelper.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int RegisterWithMediaCenter
        (
                       [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                    string GdfBinaryPath,
                                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                    string GameInstallPath,
                                    GameInstallScope InstallScope,
                                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                    string ExePath,
                                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                    string CommandLineArgs,
                                    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
                                    bool UseRegisterMceApp
        );



        /// <summary>
        /// Unlike the register call, this takes no GDF path; it gets only install path, scope,
        /// executable and the BOOL flag.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("GameuxInstallHelper.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int UnRegisterWithMediaCenter
        (
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                  string GameInstallPath,
                                  GameInstallScope InstallScope,
                                  [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                  string ExePath,
                                  [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
                                 bool UseRegisterMceApp
        );


          /// <summary>
          /// Returns the GUID through an out parameter, so the caller's variable needs no prior
          /// value.
          /// </summary>
          [System.Runtime.InteropServices.DllImport("GameuxInstallHelper.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int RetrieveGUIDForApplication
        (
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                  string GdfBinaryPath,
                                 out Guid GameInstanceGuid

        );

          /// <summary>
          /// Takes the instance GUID by ref; UninstallGame passes the same constant value that
          /// install used.
          /// </summary>
          [System.Runtime.InteropServices.DllImport("GameuxInstallHelper.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
          public static extern int RemoveFromGameExplorer(ref Guid GameInstanceGUID);


          [System.Runtime.InteropServices.DllImport("GameuxInstallHelper.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
          public static extern int GenerateGUID( out Guid GameInstanceGUID);


          /// <summary>
          /// SupportTask chooses between a play task and a support task. InstallGame uses id 0 once
          /// for each kind and gives the second support task id 1.
          /// </summary>
          [System.Runtime.InteropServices.DllImport("GameuxInstallHelper.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
          public static extern int CreateTask
          (
          GameInstallScope InstallScope,
          ref Guid GameInstanceGuid,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
          bool  SupportTask,
          int TaskId,
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                  string TaskName,
                                 [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                  string LaunchPath,
                                 [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                  string CommandLineArgs

            );

    [System.Runtime.InteropServices.DllImport("GameuxInstallHelper.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
          public static extern int RemoveTasks(ref Guid GameInstanceGUID);


    /// <summary>
    /// Ties a saved-game extension to a launch path and command line; InstallGame passes an empty
    /// command line.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("GameuxInstallHelper.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
          public static extern int SetupRichSavedGames(
              [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                  string SavedGameExtension,
                                  [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                  string LaunchPath,
                                  [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                  string CommandLineToLaunchSavedGame
              );


    /// <summary>
    /// The extension is the only key passed here, so uninstall needs the same -r value that install
    /// was given.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("GameuxInstallHelper.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
          public static extern int RemoveRichSavedGames([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
      string SavedGameExtension);
    }

    class Program
    {
        /// <summary>
        /// Parsed into a Guid by both Main and InstallGame; because it is constant, install and
        /// uninstall agree on the instance without storing anything between runs.
        /// </summary>
        const string GameInstanceGuid = "5DE4DC7A-9564-4EF0-AA89-E1D738F201A2";
        const string WebsiteUrl = "http://game-website.example/";

        static string GetInstallPath()
        {
            // GetExePath and the Unregister task path are both built from this folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Legend of the Greasepole 2007");
        }

        static string GetExePath()
        {
            return Path.Combine(GetInstallPath(), "Legend2007XNA.exe");
        }

        /// <summary>
        /// Each step writes a label, calls native code, then writes "Done!". An exception from any
        /// step skips the rest, and steps already completed stay registered.
        /// </summary>
        static void InstallGame(string ExePath, string InstallPath, string RichSaveExt, bool AllUsers)
        {
            Guid instance;

            // Only AllUsers gets a console line; the current-user case prints nothing.
            GameInstallScope scope = (AllUsers ? GameInstallScope.AllUsers : GameInstallScope.CurrentUser);
            if (scope == GameInstallScope.AllUsers)
            {
                Console.WriteLine("Installing for all users");
            }
            
            instance = new Guid(GameInstanceGuid);
            Console.WriteLine("Generated GUID: {0}", instance);
            Console.Write("Adding to Game Explorer...");
            // ThrowExceptionForHR does nothing for a non-negative status and throws for a negative
            // one.
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(GameuxInstallHelper.AddToGameExplorer(ExePath, InstallPath, scope, ref instance));
            Console.WriteLine("Done!");
            Console.Write("Registering with MediaCenter...");
            // ExePath is passed twice, once as the GDF binary path and once as the executable to
            // launch, with an empty argument string.
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(GameuxInstallHelper.RegisterWithMediaCenter(ExePath, InstallPath, scope, ExePath, "", true));
            Console.WriteLine("Done!");

            // An empty extension, the default when -r is absent, skips the rich-save registration.
            if (RichSaveExt.Length > 0)
            {
                Console.Write("Registering extension '{0}' with Rich Save Game handler...", RichSaveExt);
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(GameuxInstallHelper.SetupRichSavedGames(RichSaveExt, ExePath, ""));
                Console.WriteLine("Done!");
            }

            // Game Support Tasks
            CreateTask(scope, instance, false, 0, "Play", ExePath, "");
            // The website address is passed as the launch path of a support task.
            CreateTask(scope, instance, true, 0, "Website", WebsiteUrl, "");
            // The Unregister task runs this tool again. With extension "sav" its arguments become
            // "-x -r sav".
            string TaskOpts = "-x";
            // Without -r the arguments stay just "-x".
            if (RichSaveExt.Length > 0)
            {
                TaskOpts += " -r " + RichSaveExt;
            }
            // Joined with a literal backslash; this points at RegisterGame.exe inside the game's
            // install folder.
            CreateTask(scope, instance, true, 1, "Unregister", InstallPath + "\\RegisterGame.exe", TaskOpts);
        }

        /// <summary>
        /// The Guid arrives by value, so the ref passed to native code refers to this copy, and any
        /// value written back does not reach InstallGame. The format puts kind and id first, for
        /// example "Creating support task #1, Unregister: &lt;path&gt; (-x)...".
        /// </summary>
        static void CreateTask(GameInstallScope scope, Guid instance, bool support, int id, string name, string path, string opts)
        {
            Console.Write("Creating {3} task #{4}, {0}: {1} ({2})...", name, path, opts,
                support?"support":"play", id);
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(GameuxInstallHelper.CreateTask(scope, ref instance, support, id, name, path, opts));
            Console.WriteLine("Done!");
        }

        /// <summary>
        /// Media Center removal always uses AllUsers scope, so a -a given on the command line does
        /// not change this path. An exception at any step leaves the later removals undone.
        /// </summary>
        static void UninstallGame(string ExePath, string InstallPath, Guid GameInstance, string RichSaveExt)
        {
            Console.Write("Removing from Media Center...");
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(GameuxInstallHelper.UnRegisterWithMediaCenter(InstallPath, GameInstallScope.AllUsers, ExePath, true));
            Console.WriteLine("Done!");
            Console.Write("Removing from Game Explorer...");
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(GameuxInstallHelper.RemoveFromGameExplorer(ref GameInstance));
            Console.WriteLine("Done!");
            Console.Write("Removing tasks...");
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(GameuxInstallHelper.RemoveTasks(ref GameInstance));
            Console.WriteLine("Done!");
            // Only the extension given with -r is removed; with none, rich-save registration is
            // left as it is.
            if (RichSaveExt.Length > 0)
            {
                Console.Write("Removing registration for extension '{0}'...", RichSaveExt);
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(GameuxInstallHelper.RemoveRichSavedGames(RichSaveExt));
                Console.WriteLine("Done!");
            }
        }

        /// <summary>
        /// The exit code is 1 for -r without an extension and for any exception caught below, such
        /// as a failure status from the native side. Help, install and uninstall return 0.
        /// </summary>
        static int Main(string[] args)
        {
            // This outer try catches everything thrown by parsing, install and uninstall,
            // including statuses converted by ThrowExceptionForHR.
            try
            {
                int i;
                bool AllUsers = false;
                bool RemoveGame = false;
                string RichSaveExt = "";
                // Built once here and passed to UninstallGame; InstallGame parses the constant
                // again itself.
                Guid GameInstance = new Guid(GameInstanceGuid);
                string InstallPath = GetInstallPath();
                string ExePath = GetExePath();

                for (i = 0; i < args.Length; i++)
                {
                    // An argument without a leading '-' ends option parsing, and everything after
                    // it is ignored. An empty argument has no first character, so indexing it
                    // throws and the outer catch ends the run with exit code 1 before anything is
                    // registered.
                    if (!args[i][0].Equals('-'))
                    {
                        break;
                    }
                    
                    // Comparisons ignore case, so "-H" also shows help. A dash argument that
                    // matches none of these options is skipped silently.
                    if (args[i].Equals("-h", StringComparison.OrdinalIgnoreCase))
                    {
                        DisplayHelp();
                        return 0;
                    }
                    else if (args[i].Equals("-x", StringComparison.OrdinalIgnoreCase))
                    {
                        RemoveGame = true;
                    }
                    else if (args[i].Equals("-a", StringComparison.OrdinalIgnoreCase))
                    {
                        AllUsers = true;
                    }
                    else if (args[i].Equals("-r", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // The next argument is taken as the extension even if it starts with a
                            // dash, so "-r -x" sets the extension to "-x" and does not turn on
                            // removal. If -r is the last argument, the index runs past the array
                            // and the IndexOutOfRangeException is caught just below. A repeated -r
                            // keeps the last value.
                            RichSaveExt = args[++i];
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("ERROR: Missing file extension\n");
                            DisplayHelp();
                            return 1;
                        }
                    }
                }

                // This check runs after the whole loop, so option order does not matter; "-a -x"
                // and "-x -a" behave the same.
                if (RemoveGame)
                {
                    UninstallGame(ExePath, InstallPath, GameInstance, RichSaveExt);
                    return 0;
                }

               InstallGame(ExePath, InstallPath, RichSaveExt, AllUsers);

            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: {0}", e.Message);
                return 1;
            }
            
            return 0;
        }


        /// <summary>
        /// The embedded "\n" characters add blank lines after the title and usage line. The -h
        /// option itself is not listed.
        /// </summary>
        static void DisplayHelp()
        {
            Console.WriteLine("RegisterGame");
            Console.WriteLine("============\n\n");
            Console.WriteLine("RegisterGame [OPTIONS]\n");
            Console.WriteLine("-a         Install/remove for all users (defaults to current user).");
            Console.WriteLine("-r EXT     Install/remove rich saves handler.");
            Console.WriteLine("-x         Unregister the game.");
        }
    }
}
