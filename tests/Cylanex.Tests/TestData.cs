using System.Runtime.CompilerServices;

namespace Cylanex.Tests;

internal static class TestData
{
    /// <summary>Points the app's data folder (LocalApplicationData) at a fresh folder for this run.</summary>
    [ModuleInitializer]
    internal static void IsolateDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("cylanex-tests").FullName);
}
