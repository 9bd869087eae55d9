/*
 * Finds the checkout root, makes unique scratch folders, and calls a program's entry point by
 * reflection.
 */
using System;
using System.IO;
using System.Reflection;

namespace Tests
{
    /// <summary>Paths of the checkout, and running a program's private Main in this process.</summary>
    internal static class Repo
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the folder holding the test binaries until it reaches one that
            // contains Security.sln.
            while (!File.Exists(Path.Combine(dir, "Security.sln")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        public static string NewFolder()
        {
            // A Guid in "N" format is 32 hex digits, so folders never collide between tests or
            // between runs.
            var dir = Path.Combine(Path.GetTempPath(), "security-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int RunMain(string assembly, params string[] args)
        {
            var main = Assembly.Load(assembly).EntryPoint;
            // The args array is wrapped as the single argument because Main takes a string[]. The
            // cast requires that Main returns int.
            return (int)main.Invoke(null, new object[] { args });
        }
    }
}
