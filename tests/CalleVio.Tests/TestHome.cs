using System.Runtime.CompilerServices;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("CalleVio.Tests.HomeFirst", "CalleVio.Tests")]

namespace CalleVio.Tests;

/// <summary>Mono runs the module initializer only once a type with a static constructor is touched, which a test
/// class reaching Config first never does; xunit builds its framework before any test runs.</summary>
public sealed class HomeFirst : XunitTestFramework
{
    public HomeFirst(IMessageSink sink) : base(sink) => TestHome.Init();
}

/// <summary>Points the program's data and captures folders at a fresh temp folder before anything reads them.</summary>
internal static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "callevio-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>The repository checkout the tests run from.</summary>
    public static readonly string Repo = FindRepo();

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        File.WriteAllText(Path.Combine(Root, "config", "user-dirs.dirs"), $"XDG_VIDEOS_DIR=\"{Root}/Videos\"\n");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    private static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "CalleVio.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
