using System;
using System.IO;
using Xunit;

// The stores share one per-user folder, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelnerel.Tests
{
    /// <summary>Points LocalApplicationData (XDG_DATA_HOME under Mono) at a temporary folder.</summary>
    internal static class TestEnv
    {
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "pelnerel-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnv()
        {
            Directory.CreateDirectory(DataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", DataHome);
        }

        public static void Init() { }
    }
}
