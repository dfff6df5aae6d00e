/*
 * Tests that run the built packager under mono as a child process, give it scripted answers on
 * standard input, and check either the rewritten npc_abilities_custom.txt or the printed output.
 * Each test builds its files in new temp folders. MakeNpc lays out two hero ability files and a
 * stale combined file. MakeAddon also fakes a Mono registry under a separate HOME so the program
 * can find a Steam folder.
 */
using System;
using System.Diagnostics;
using System.IO;

using Xunit;

namespace Cyrotro.Utilities.Games.Dota2.Modding.FilePackager.Tests
{
    // Each test runs the built FilePackager.exe with mono, as a user does, in a folder of its own.
    public class ProgramTests
    {
        /// <summary>
        /// The expected text is traced from MakeNpc's files. For example,
        /// fire_mage/fire_mage_fireball.txt becomes a "// FIRE MAGE" line, then each of its lines
        /// prefixed by a tab, then a blank line.
        /// </summary>
        private const string HEADER = "\"DOTAAbilities\"\n{\n\n";
        private const string FIRE_MAGE = "\t// FIRE MAGE\n\t\"fire_mage_fireball\"\n\t\t\"AbilityCooldown\"\t\"8\"\n\n";
        private const string ICE_GOLEM = "\t// ICE GOLEM\n\t\"ice_golem_slam\"\n\n";

        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FilePackager.exe");

        private static string NewFolder()
        {
            // A random name keeps each test's files apart from every other test's.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        // An npc folder with an old combined file and two hero folders.
        private static string MakeNpc(string npc)
        {
            Directory.CreateDirectory($"{npc}/abilities/fire_mage");
            Directory.CreateDirectory($"{npc}/abilities/ice_golem");
            File.WriteAllText($"{npc}/abilities/fire_mage/fire_mage_fireball.txt", "\"fire_mage_fireball\"\n\t\"AbilityCooldown\"\t\"8\"\n");
            File.WriteAllText($"{npc}/abilities/ice_golem/ice_golem_slam.txt", "\"ice_golem_slam\"\n");
            // This stale content must be replaced, not appended to; the length check in
            // AssertPacked catches leftovers.
            File.WriteAllText($"{npc}/npc_abilities_custom.txt", "old");
            return npc;
        }

        // Hero folders come in the file system's order, so no order between heroes is asserted.
        private static void AssertPacked(string npc)
        {
            string text = File.ReadAllText($"{npc}/npc_abilities_custom.txt");
            Assert.StartsWith(HEADER, text);
            Assert.Contains(FIRE_MAGE, text);
            Assert.Contains(ICE_GOLEM, text);
            Assert.EndsWith("}\n", text);
            // Contains alone would pass with extra text such as the old "old" or a hero written
            // twice, so the exact length is also checked.
            Assert.Equal((HEADER + FIRE_MAGE + ICE_GOLEM + "}\n").Length, text.Length);
        }

        // A HOME whose Mono registry names steam as Steam's SteamPath, and the addon's npc folder in it.
        private static string MakeAddon(string steam, string home, string addon)
        {
            string key = $"{home}/.mono/registry/CurrentUser/software/valve/steam";
            Directory.CreateDirectory(key);
            // Under Mono the registry key for valve/steam is read from this values.xml, so
            // SteamPath points at the fake steam folder.
            File.WriteAllText($"{key}/values.xml", $"<values><value name=\"SteamPath\" type=\"string\">{steam}</value></values>");
            return MakeNpc($"{steam}/steamapps/common/dota 2 beta/game/dota_addons/{addon}/scripts/npc");
        }

        private static string Run(string exe, string args, string input, string home = null)
        {
            // The exe path is quoted because the temp and Steam paths may contain spaces.
            ProcessStartInfo info = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Only the Steam lookup tests override HOME, so the child uses the fake registry.
            if (home != null)
                info.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(input);
                // Closing stdin after the scripted answers gives the program end of input instead
                // of leaving it waiting.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                // Output is read to the end before waiting, so a full output pipe cannot stall the
                // child.
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void DashYPacksTheProgramsOwnFolder()
        {
            string folder = MakeNpc(NewFolder());
            // The exe is copied next to the npc files because -y packs the folder the exe sits in.
            File.Copy(Exe, $"{folder}/FilePackager.exe");

            Run($"{folder}/FilePackager.exe", "-y", "");

            AssertPacked(folder);
        }

        [Fact]
        public void TypedRPacksTheAddonFoundThroughSteamPath()
        {
            string home = NewFolder();
            string npc = MakeAddon(NewFolder(), home, "myaddon");

            Run(Exe, "", "r\nmyaddon\n", home);

            AssertPacked(npc);
        }

        [Fact]
        public void TypedNPacksTheTypedFolder()
        {
            string npc = MakeNpc(NewFolder());

            Run(Exe, "", $"n\n{npc}\n");

            AssertPacked(npc);
        }

        [Fact]
        public void DashDotaStartsTheGameOnTheAddon()
        {
            string steam = NewFolder(), home = NewFolder();
            MakeAddon(steam, home, "myaddon");
            string win64 = Directory.CreateDirectory($"{steam}/steamapps/common/dota 2 beta/game/bin/win64").FullName;
            // A shell script stands in for the game and echoes the arguments it receives; chmod
            // makes it runnable.
            File.WriteAllText($"{win64}/dota2.exe", "#!/bin/sh\necho \"game: $*\"\n");
            Process.Start("chmod", $"+x \"{win64}/dota2.exe\"").WaitForExit();

            string output = Run(Exe, "-r myaddon -dota", "", home);

            // "-r myaddon -dota" should launch the game with the addon named twice in its
            // arguments.
            Assert.Contains("game: +dota_launch_custom_game myaddon dota\n", output);
        }

        [Fact]
        public void ErrorsAreReported()
        {
            Assert.Contains("No path specified.", Run(Exe, "", "n\n\n"));
            // An empty answer at the first prompt is taken as no, and asks for the path.
            Assert.Contains("No path specified.", Run(Exe, "", "\n\n"));
            // A fresh empty folder has no combined file, which gives this error.
            Assert.Contains("Could not find 'npc_abilities_custom.txt'.", Run(Exe, "", $"n\n{NewFolder()}\n"));
        }
    }
}
