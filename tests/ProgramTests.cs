/*
 * Drives the built RegTest.exe end to end under mono, writing one menu choice to its standard
 * input and checking the console text it prints. Each test gets fresh numbered folders under its
 * own temp directory, passed through MONO_REGISTRY_PATH so registry state never carries over
 * between cases. Register fills a folder by running a bash stub script and returns the CLSID it
 * prints, and tests then add or delete folders inside it to set up error cases.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RegTest.Tests
{
    /// <summary>Runs the built RegTest.exe under mono, each case with a Mono registry folder of its own.</summary>
    public class ProgramTests : IDisposable
    {
        // tests/bin/{Configuration}/net10.0/ -> the repository root.
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// Takes the name of the folder above net10.0, for example Debug, so the matching build of
        /// the program is run.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own temp directory,
        /// which Dispose removes.
        /// </summary>
        readonly string registries = Directory.CreateTempSubdirectory("regtest").FullName;
        int count;

        public void Dispose() => Directory.Delete(registries, true);

        /// <summary>
        /// The pre-increment numbers folders 1, 2, 3 within one test, so several registries never
        /// collide.
        /// </summary>
        string NewRegistry() => Directory.CreateDirectory(Path.Combine(registries, (++count).ToString())).FullName;

        static string Start(string file, string arguments, string registry, string input, out int exitCode)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = Root,
            };
            info.Environment["MONO_REGISTRY_PATH"] = registry;
            using var process = Process.Start(info);
            process.StandardInput.Write(input);
            // Closing input marks its end, so a program that reads past the choice gets end of
            // stream instead of waiting.
            process.StandardInput.Close();
            // Output is read fully before WaitForExit so a full pipe buffer cannot stall both
            // processes.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return output;
        }

        static string Run(string choice, string registry, out int exitCode) =>
            Start("mono", Path.Combine(Root, "src/bin", Configuration, "net48/RegTest.exe"), registry, choice + "\n", out exitCode);

        static string Register(string registry)
        {
            // The script path is relative to Root, the working directory, and the script's trimmed
            // output is the CLSID.
            string clsid = Start("bash", "stubs/register-scansrv.sh /opt/scansrv/Scansrv.exe", registry, "", out int exitCode).Trim();
            Assert.Equal(0, exitCode);
            return clsid;
        }

        [Fact]
        public void NewLookupPrintsTheRegisteredClsid()
        {
            string registry = NewRegistry();
            string clsid = Register(registry);

            string output = Run("2", registry, out _);

            Assert.Contains("Raktas rastas: " + clsid, output);
            Assert.DoesNotContain("Klaida", output);
        }

        [Fact]
        public void NewLookupErrorPaths()
        {
            // No ProgID key: OpenSubKey gives null and the error is printed.
            string output = Run("2", NewRegistry(), out _);
            Assert.Contains("Klaida:", output);
            Assert.DoesNotContain("Raktas rastas", output);

            // A CLSID with no LocalServer32 under HKLM: the CLSID is found, then the read fails.
            string registry = NewRegistry();
            string clsid = Register(registry);
            // Removing the LocalMachine folder drops the HKLM keys while the ClassesRoot ProgID
            // entry stays.
            Directory.Delete(Path.Combine(registry, "LocalMachine"), true);
            output = Run("2", registry, out _);
            Assert.Contains("Raktas rastas: " + clsid, output);
            // Searching only after the found line proves the error comes after the CLSID was
            // reported.
            Assert.Contains("Klaida:", output.Substring(output.IndexOf("Raktas rastas")));

            // A CLSID key with no default value, only a subkey: nothing is followed or reported.
            registry = NewRegistry();
            // Creating only folders makes the keys without a values file, so the CLSID key has no
            // default value.
            Directory.CreateDirectory(Path.Combine(registry, "ClassesRoot/scansrv.application/clsid/{0c1d}"));
            output = Run("2", registry, out _);
            Assert.DoesNotContain("Raktas rastas", output);
            Assert.DoesNotContain("Klaida", output);
        }

        [Fact]
        public void OldLookupReportsTheErrorAndExitsNormally()
        {
            string registry = NewRegistry();
            Register(registry);

            string output = Run("1", registry, out int exitCode);

            Assert.Contains("Klaida:", output);
            Assert.Equal(0, exitCode);
        }

        [Theory]
        [InlineData("x", "You must type numeric value only!!!")]
        [InlineData("3", "Wrong selection!!!")]
        public void MenuRejectsOtherChoices(string choice, string message)
        {
            string output = Run(choice, NewRegistry(), out _);

            Assert.Contains(message, output);
            Assert.DoesNotContain("Klaida", output);
        }
    }
}
