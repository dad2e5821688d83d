/*
 * Runs an interactive console that maps command words to handlers in a shared dictionary. Startup
 * arguments are dispatched once; after that, each typed line is read, tokenised and dispatched
 * until the exit flag is set or input ends. Handlers receive the full token array, so the command
 * name is element zero. The -dev switch registers extra release and device commands ahead of the
 * common ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevConsole
{
    class Program
    {

        #region Commands

        static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // Dictionary.Add throws on a duplicate key, so each command word can be registered
            // only once.
            Commands.Add("help", ListCommands);
            Commands.Add("exit", ExitCommand);
            // Only a lone -dev argument enables the developer commands. The arguments are then
            // emptied so that -dev is not also dispatched as a command.
            if (args.Length == 1 && args[0] == "-dev")
            {
                args = new string[] { };
                Commands.Add("verify", DeviceVerify.VerifyCommand);
                Commands.Add("dump", DeviceDump.DumpCommand);
                Commands.Add("makerelease", UpdateCreator.UpdateCommand);
            }


            Commands.Add("listgames", Operations.CommList);
            Commands.Add("add", Operations.CommAdd);
            Commands.Add("extract", Operations.CommExtract);
            Commands.Add("scrub", Operations.CommScrub);
            Commands.Add("unscrub", Operations.CommUnscrub);
            Commands.Add("unciso", Operations.CommUnCIso);
            Commands.Add("updatescrub", Operations.CommUpdateScrub);
            Commands.Add("delete", Operations.CommDelete);
            Commands.Add("rename", Operations.CommRename);
            Commands.Add("format", Operations.CommFormat);


            LoadMainScreen();
            // Any other startup arguments run as one command before the prompt appears. The echo
            // prints them separated by spaces.
            if (args.Length > 0)
            {
                Console.Write("\n>");
                for (int i = 0; i < args.Length; i++)
                {
                   Console.Write(i == 0 ? args[i] : " " + args[i]);
                }
                Console.WriteLine();
                if (Commands.ContainsKey(args[0]))
                {
                    Commands[args[0]](args);
                }
                else
                {
                    Console.WriteLine("Unknown command");
                }
            }
            while (!exit)
            {
                Console.Write("\n>");
                string cmdstring = Console.ReadLine();
                // The end of the input ends the console, as exit does.
                if (cmdstring == null)
                {
                    break;
                }
                // Splitting on spaces with empty entries removed collapses runs of spaces, so
                // every token has at least one character; the quote checks below rely on this when
                // they index a token's first and last character.
                List<string> arglist = new List<string>(cmdstring.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

                if (arglist.Count == 0)
                {
                    continue;
                }
                // Rejoins quoted tokens: for the input rename "My Game" x, the split gives rename,
                // "My, Game", x and this loop turns them into rename, My Game, x. A quoted token
                // with no closing quote absorbs every token after it.
                if (cmdstring.Contains('"'))
                {
                    for (int i = 0; i < arglist.Count; i++)
                    {
                        if (arglist[i][0] == '"')
                        {
                            arglist[i]=arglist[i].Remove(0, 1);
                            int last = arglist[i].Length;
                            // A token quoted on both ends, such as "abc", needs no joining. The
                            // last > 0 test covers a lone quote, which is empty after its first
                            // character is removed.
                            if (last > 0 && arglist[i][last-1]=='"')
                            {
                                arglist[i] = arglist[i].Remove(last - 1);
                                continue;
                            }
                            while (i < arglist.Count - 1)
                            {
                                #region Split with "
                                last = arglist[i + 1].Length;
                                // The next token that ends in a quote closes the group: its quote
                                // is dropped, it is appended after one space, and the joining
                                // stops.
                                if (arglist[i + 1][last - 1] == '"')
                                {
                                    arglist[i] += ' ' + arglist[i + 1].Remove(last - 1);
                                    arglist.RemoveAt(i + 1);
                                    break;
                                }
                                arglist[i] += ' ' + arglist[i + 1];
                                arglist.RemoveAt(i + 1);
                                #endregion
                            }
                        }
                    }
                }
                if (Commands.ContainsKey(arglist[0]))
                {
                    Commands[arglist[0]](arglist.ToArray());
                }
                else
                {
                    Console.WriteLine("Unknown command");
                }

            }
        }
        /// <summary>
        /// Prints each registered command name in the dictionary's enumeration order, then a hint
        /// about quoting names that contain spaces.
        /// </summary>
        private static void ListCommands(string[] args)
        {
            Console.WriteLine();
            Console.WriteLine("Command list:");
            for (int i = 0; i < Commands.Count; i++)
            {
                Console.WriteLine(Commands.ElementAt(i).Key);
            }
            Console.WriteLine();
            Console.WriteLine("Note: Composite names(space separated) must be grouped with \"\"");
        }
        /// <summary>
        /// Only sets the flag; the main loop checks it before reading the next line.
        /// </summary>
        private static void ExitCommand(string[] args)
        {
            exit = true;
        }
        #endregion

        #region Methods
        private delegate void CommandDelegate(string[] args);
        private static Dictionary<string, CommandDelegate> Commands = new Dictionary<string, CommandDelegate>();
        /// <summary>
        /// Shared stop flag, set by the exit command and polled by the main loop.
        /// </summary>
        private static bool exit = false;

        /// <summary>
        /// Clears the console, restores the default colours and draws the title banner; Main calls
        /// it before running any startup command.
        /// </summary>
        internal static void LoadMainScreen()
        {
            Console.Clear();
            Console.ResetColor();
            Console.WriteLine("╔═══════════════════════════════════════════════════════╗");
            Console.WriteLine("║ WBFSSync 2 - Development Console                      ║");
            Console.WriteLine("║                                                       ║");
            Console.WriteLine("║ type 'help' to show available command list            ║");
            Console.WriteLine("╚═══════════════════════════════════════════════════════╝");
        }
        /// <summary>
        /// Writes width box characters on the current line with no newline; a width of zero or less
        /// writes nothing.
        /// </summary>
        internal static void DrawLine(int width)
        {
            for (int i = 0; i < width; i++)
            {
                Console.Write('═');
            }
        }
        #endregion


    }
}
