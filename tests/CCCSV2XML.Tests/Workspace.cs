/*
 * Gives each test a throwaway folder, seeded with a copy of the example folder beside the test
 * binaries. Tests then write their own files into it with Write and run the program there with Run
 * or Start. Dispose deletes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace CCCSV2XML.Tests
{
    /// <summary>
    /// A temporary folder, holding a copy of the example data, in which CCCSV2XML.exe runs under
    /// mono as a user runs it.
    /// </summary>
    sealed class Workspace : IDisposable
    {
        static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new GUID per instance keeps parallel or repeated tests from sharing a folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cccsv2xml-" + Guid.NewGuid().ToString("N"));

        public Workspace()
        {
            string example = Path.Combine(BaseDir, "example");
            foreach (string file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
            {
                // The relative path drops the example folder's path plus one separator, so the
                // copy keeps the same layout.
                Write(file.Substring(example.Length + 1), File.ReadAllText(file));
            }
        }

        public string PathOf(string relative)
        {
            return Path.Combine(Dir, relative);
        }

        public void Write(string relative, string text)
        {
            // Parent folders are created first so that nested paths like "in/a.csv" can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative)));
            File.WriteAllText(PathOf(relative), text);
        }

        public string Read(string relative)
        {
            return File.ReadAllText(PathOf(relative));
        }

        /// <summary>The one file that matches pattern in a folder, read whole.</summary>
        public string ReadOnly(string folder, string pattern)
        {
            return File.ReadAllText(Directory.GetFiles(PathOf(folder), pattern).Single());
        }

        public string[] FileNames(string folder)
        {
            // Names are sorted so that assertions do not depend on the order the file system lists
            // them in.
            return Directory.GetFiles(PathOf(folder)).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        public Process Start(params string[] args)
        {
            // Each argument is wrapped in quotes, so paths with spaces stay whole.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(BaseDir, "CCCSV2XML.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // The UTF-8 locale keeps the program's Japanese messages matching the UTF-8 decoding
            // of standard output.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            return Process.Start(info);
        }

        /// <summary>Runs the program to its end and returns what it printed.</summary>
        public string Run(params string[] args)
        {
            using (Process process = Start(args))
            {
                // Output is read to its end before waiting, because a full pipe would otherwise
                // block the child and WaitForExit would never return.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
