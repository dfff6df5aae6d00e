/*
 * Merges per-hero ability text files from an addon's scripts/npc/abilities subfolders into one
 * npc_abilities_custom.txt wrapped in a "DOTAAbilities" block. Main picks the working folder from
 * the executable's directory, from the Steam path in the current user's registry plus an addon
 * name, or from a typed path. It then checks the file and folder, collects each subfolder's files
 * under the subfolder's name, and rewrites the file through CopyIntoStream. With a "-dota"
 * argument it can then start the game, and any error message is printed before waiting for Enter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

using Microsoft.Win32;

namespace Cyrotro.Utilities.Games.Dota2.Modding.FilePackager
{
    internal class Program
    {
        private const string PATH_TO_DOTA = "steamapps/common/dota 2 beta/game";
        private const string PATH_TO_DOTA_ADDONS = "dota_addons";
        private const string PATH_TO_CUSTOM = "scripts/npc";
        private const string PATH_TO_ABILITIES = "abilities";

        private const string NPC_ABILITIES_CUSTOM = "npc_abilities_custom.txt";
        private const string ABILITIES_EXTENSION = ".txt";

        /// <summary>
        /// Holds the message for whichever check ended the loop early; it stays null on success and
        /// is only read after the loop.
        /// </summary>
        private static string error = null;

        private static void Main(string[] args)
        {
            Console.WriteLine(string.Join(" ", args));

            string addonName = null;

            // Runs a single pass: each path ends in break, so break serves as an early exit.
            while (true)
            {
                string decision = null;

                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                string customPath = null;
                string abilitiesPath = "";

                Console.Write("Use current directory (y = yes, r = registry, n = no) ? ");

                // A first argument starting with '-' answers the prompt with its second character,
                // so "-r" gives "R", while "-dota" as the first argument gives "D" and falls to
                // the typed-path branch.
                if (args.Length > 0 && args[0][0] == '-')
                    decision = char.ToUpper(args[0][1]).ToString();
                else
                    decision = Console.ReadLine()?.ToUpper();

                // An empty line typed at the prompt makes decision empty, which is taken as no;
                // a closed input stream makes it null.
                if (decision.Length > 0 && decision[0] == 'Y')
                {
                    customPath = path;
                }
                else if (decision.Length > 0 && decision[0] == 'R')
                {
                    // With arguments such as "-r myaddon -dota", the second argument is the addon
                    // name.
                    if (args.Length > 1 && args[0][0] == '-')
                        addonName = args[1];
                    else
                    {
                        Console.Write("Addon name ? ");
                        addonName = Console.ReadLine();
                    }
                    // Builds <SteamPath>/steamapps/common/dota 2
                    // beta/game/dota_addons/<addon>/scripts/npc; only this branch sets
                    // abilitiesPath here.
                    customPath = Registry.GetValue($"{Registry.CurrentUser}\\Software\\Valve\\Steam", "SteamPath", null).ToString() + $"/{PATH_TO_DOTA}/{PATH_TO_DOTA_ADDONS}/{addonName}/{PATH_TO_CUSTOM}";
                    abilitiesPath = customPath + $"/{PATH_TO_ABILITIES}";
                }
                else
                {
                    Console.WriteLine("Please enter the path to the 'npc_abilities_custom.txt'.");
                    // The typed text is used as the folder that holds the file, since the file
                    // name is appended to it below.
                    customPath = Console.ReadLine();
                }

                if (string.IsNullOrWhiteSpace(customPath))
                {
                    error = "No path specified.";
                    break;
                }

                Console.WriteLine($"Chosen path : {customPath}\n");

                // The combined file and, below, the abilities folder must exist.
                if (!File.Exists($"{customPath}/{NPC_ABILITIES_CUSTOM}"))
                {
                    error = $"Could not find '{NPC_ABILITIES_CUSTOM}'.";
                    break;
                }

                // For the y and n answers, the abilities folder is derived from customPath.
                if (string.IsNullOrEmpty(abilitiesPath))
                    abilitiesPath = $"{customPath}/{PATH_TO_ABILITIES}";

                if (!Directory.Exists(abilitiesPath))
                {
                    error = $"Could not find '{PATH_TO_ABILITIES}'.";
                    break;
                }

                // Keys are the subfolder names; each value lists only the files directly in that
                // subfolder, whatever their extension.
                Dictionary<string, string[]> heroes = new Dictionary<string, string[]>();
                string[] directories = Directory.GetDirectories(abilitiesPath);
                for (int i = 0; i < directories.Length; i++)
                {
                    string heroName = Path.GetFileName(directories[i]);
                    Console.Write(heroName);

                    // Prints a readable list: for three folders a, b and c, i=0 gives ", ", i=1
                    // gives " and " (1+2 equals 3), and i=2 adds nothing.
                    if (i + 2 == directories.Length)
                        Console.Write(" and ");
                    else if (i + 2 < directories.Length)
                        Console.Write(", ");

                    string[] files = Directory.GetFiles(directories[i]);
                    heroes.Add(heroName, files);
                }
                Console.WriteLine(" have been found in the abilities folder.");

                // The output replaces the file that was just checked for, in customPath.
                using (FileStream fileStream = new FileStream(customPath + $"/{NPC_ABILITIES_CUSTOM}", FileMode.Create))
                {
                    using (StreamWriter streamWriter = new StreamWriter(fileStream))
                    {
                        // WriteLine adds its own newline, so a blank line follows the opening
                        // brace.
                        streamWriter.WriteLine("\"DOTAAbilities\"\n{\n");

                        foreach (KeyValuePair<string, string[]> kvp in heroes)
                        {
                            Console.WriteLine($"Writing {kvp.Key}'s abilities.");
                            // Each hero's block starts with a label line, so "anti_mage" becomes
                            // "// ANTI MAGE".
                            streamWriter.WriteLine($"\t// {kvp.Key.Replace('_', ' ').ToUpper()}");

                            for (int i = 0; i < kvp.Value.Length; i++)
                            {
                                using (FileStream fs = new FileStream(kvp.Value[i], FileMode.Open))
                                {
                                    using (StreamReader streamReader = new StreamReader(fs))
                                    {
                                        CopyIntoStream(streamWriter, streamReader);
                                    }
                                }
                            }
                        }

                        // Closes the block opened in the header.
                        streamWriter.WriteLine('}');
                    }
                }

                // Matches "-dota" anywhere in the arguments, ignoring case, and starts the game
                // only if no dota2 process is running. Four levels up from scripts/npc reaches the
                // game folder in the registry layout, and addonName is only set in registry mode.
                if (args.Contains("-dota", StringComparer.CurrentCultureIgnoreCase))
                {
                    if (Process.GetProcessesByName("dota2").Length == 0)
                        Process.Start(Path.Combine(customPath, "..\\..\\..\\..\\bin\\win64\\dota2.exe"), $"+dota_launch_custom_game {addonName} dota");
                }

                break;
            }

            if (error != null)
                Console.WriteLine(error);
            // Waits for a line of input before returning, whatever the outcome.
            Console.ReadLine();
        }

        /// <summary>
        /// Copies every line from the reader to the writer with a leading tab, then adds a blank
        /// line to separate files; an empty file yields only that blank line.
        /// </summary>
        internal static void CopyIntoStream(StreamWriter streamWriter, StreamReader streamReader)
        {
            while(!streamReader.EndOfStream)
                streamWriter.WriteLine($"\t{streamReader.ReadLine()}");
            streamWriter.WriteLine();
        }
    }
}
