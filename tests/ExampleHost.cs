/*
 * Runs the built example in a child process, as a player would start it: writes the actions to its
 * standard input and returns what it printed. The plug-in keeps static state, so each run is a
 * fresh process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FanTotemOfImmortality.Tests
{
    internal static class ExampleHost
    {
        /// <summary>
        /// The example's build output, beside this test build: example/bin/CONFIGURATION/net10.0.
        /// </summary>
        public static string OutputDirectory
        {
            get
            {
                DirectoryInfo framework = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
                DirectoryInfo configuration = framework.Parent;
                string root = configuration.Parent.Parent.Parent.FullName;
                return Path.Combine(root, "example", "bin", configuration.Name, framework.Name);
            }
        }

        public static string Run(string actions)
        {
            return Run(actions, OutputDirectory);
        }

        public static string Run(string actions, string directory)
        {
            ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "\"" + Path.Combine(directory, "example.dll") + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(actions);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "the example did not end");
                return output;
            }
        }

        /// <summary>
        /// A copy of the example's output, whose plug-in files a test may change.
        /// </summary>
        public static string CopyOutput()
        {
            string copy = Path.Combine(Path.GetTempPath(), "totem-example-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(OutputDirectory, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(OutputDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }

        public static int Count(string output, string text)
        {
            return Regex.Matches(output, Regex.Escape(text)).Count;
        }

        /// <summary>
        /// The printed lines that start with the given text.
        /// </summary>
        public static string[] LinesStartingWith(string output, string start)
        {
            return output.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.StartsWith(start, StringComparison.Ordinal)).ToArray();
        }
    }
}
