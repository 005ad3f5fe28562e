/*
 * Climbs from the test binaries' directory to the first ancestor holding the solution file, the
 * repository root, and builds the latency tool's Debug net48 executable path there.
 */
using System.IO;

namespace L200X.Tests
{
    internal static class TestPaths
    {
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "L200X.slnx"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static string FtdiLatencyToolExe =>
            Path.Combine(RepoRoot, "FtdiLatencyTool", "bin", "Debug", "net48", "FtdiLatencyTool.exe");
    }
}
