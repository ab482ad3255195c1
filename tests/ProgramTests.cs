/*
 * Starts copies of the built exe in fresh temporary folders and checks their exit codes and log
 * text. Self-test must leave an empty folder empty and refuse to run beside an existing config. An
 * unknown argument is refused with exit code 1.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriviNex.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void SelfTestRunsInAnEmptyFolderAndRefusesBesideAConfig()
        {
            string dir = Run.EmptyFolderWithExe();
            try
            {
                // A self-test run in an empty folder exits with 0 and leaves no config or state
                // files behind.
                Assert.Equal(0, Run.Program(Path.Combine(dir, "PriviNex.exe"), "--self-test"));
                Assert.False(File.Exists(Path.Combine(dir, "config.dat")));
                Assert.False(File.Exists(Path.Combine(dir, "state.dat")));
                File.WriteAllText(Path.Combine(dir, "config.dat"), "existing");
                // Only the presence of config.dat matters here. Its contents are not a real
                // config.
                Assert.Equal(1, Run.Program(Path.Combine(dir, "PriviNex.exe"), "--self-test"));
                Assert.Contains("fatal=自检仅允许在空的独立测试目录运行", Run.Logs(dir));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void AnUnknownArgumentIsRefused()
        {
            string dir = Run.EmptyFolderWithExe();
            try
            {
                Assert.Equal(1, Run.Program(Path.Combine(dir, "PriviNex.exe"), "--bogus"));
                Assert.Contains("fatal=不支持的启动参数", Run.Logs(dir));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
