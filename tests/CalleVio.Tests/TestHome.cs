using System.Runtime.CompilerServices;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("CalleVio.Tests.HomeFirst", "CalleVio.Tests")]

namespace CalleVio.Tests;

/// <summary>Mono runs the module initializer only once a type with a static constructor is touched, which a test
/// class reaching Config first never does; xunit builds its framework before any test runs.</summary>
public sealed class HomeFirst : XunitTestFramework
{
    public HomeFirst(IMessageSink sink) : base(sink)
    {
        TestHome.Init();
        UiThread.Start();
    }
}

/// <summary>The thread that Windows Forms is first used on, as the program's main thread: under Mono the other
/// threads' Windows Forms timers run only while it pumps. Avalonia is started and driven there.</summary>
internal static class UiThread
{
    private static Thread? _loop;

    public static void Start()
    {
        if (_loop != null) return;
        using var ready = new ManualResetEventSlim();
        _loop = new Thread(() => { CalleVio.Win.Ui.AvaloniaBoot.Start(); ready.Set(); System.Windows.Forms.Application.Run(); }) { IsBackground = true };
        _loop.Start();
        ready.Wait();
    }

    public static T Run<T>(Func<Task<T>> work)
    {
        var task = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(work);
        Assert.True(task.Wait(TimeSpan.FromSeconds(10)), "Avalonia's thread did not answer");
        return task.Result;
    }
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
