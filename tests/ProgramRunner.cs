/*
 * Base for the end-to-end tests. It finds the built program and the stubs beside the test output,
 * gives each test instance a temporary folder that Dispose deletes, and runs the program there,
 * capturing exit code, stdout and stderr. Seed writes registry keys on disk in the form Mono
 * reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace OpenWithHelper.Tests
{
    /// <summary>
    /// Starts the built program under Mono as its users do, in a temporary folder that is also its
    /// HOME and MONO_REGISTRY_PATH, with the Windows shell stand-in from stubs/.
    /// </summary>
    public abstract class ProgramRunner : IDisposable
    {
        /// <summary>
        /// Assumes the program's output sits at the same relative path under src/bin as the tests'
        /// under tests/bin.
        /// </summary>
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/src/bin/"), "open-with-helper.exe");
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder.
        /// </summary>
        protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "owh-" + Guid.NewGuid())).FullName;

        public void Dispose() => Directory.Delete(Dir, true);

        protected static (int Code, string Out, string Err) Run(string dir, string table, params string[] args)
        {
            // Each argument is quoted, with backslashes and quotes escaped, so spaces and quotes
            // reach the program intact.
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")))
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            info.EnvironmentVariables["HOME"] = dir;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "machine");
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Stubs;
            info.EnvironmentVariables["ASSOC_TABLE"] = table ?? "";
            using (var p = Process.Start(info))
            {
                // Reading stderr in the background keeps a full pipe from stalling the child.
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output.TrimStart('\uFEFF'), err.Result);
            }
        }

        /// <summary>Writes a registry key as Mono keeps it: a lower-cased folder holding values.xml.</summary>
        protected static void Seed(string keyFolder, params string[] namesAndValues)
        {
            Directory.CreateDirectory(keyFolder);
            var xml = new StringBuilder("<values>");
            // Takes name-value pairs; only values are XML-escaped.
            for (int i = 0; i < namesAndValues.Length; i += 2)
                xml.Append($"<value name=\"{namesAndValues[i]}\" type=\"string\">{SecurityElement.Escape(namesAndValues[i + 1])}</value>");
            File.WriteAllText(Path.Combine(keyFolder, "values.xml"), xml.Append("</values>").ToString());
        }
    }
}
