/*
 * Points the per-user data folder (LocalApplicationData, which is $XDG_DATA_HOME on Linux) at a
 * fresh temporary folder before any test runs. The tests share that folder, so they run one after
 * another.
 */
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObdaRia.Tests
{
    internal static class TestDataFolder
    {
        [ModuleInitializer]
        internal static void Init()
        {
            string dir = Path.Combine(Path.GetTempPath(), "obdaria-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        }
    }
}
