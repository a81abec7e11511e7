namespace CalleVio.Win;

/// <summary>Where CalleVio keeps its files and which service it talks to.</summary>
internal static class Config
{
    /// <summary>Settings, logs, the sign-in cache and hand-off files.</summary>
    public static string DataFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalleVio");

    /// <summary>Videos\CalleVio: every capture is saved here before it is shared.</summary>
    public static string CapturesFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "CalleVio");

    /// <summary>The service's API root, ending in "/"; CALLEVIO_API_BASE_URL points it elsewhere.</summary>
    public static string ApiBaseUrl { get; } =
        Environment.GetEnvironmentVariable("CALLEVIO_API_BASE_URL") is { Length: > 0 } url
            ? url.TrimEnd('/') + "/" : "https://app.videoportal.example/api/";
}
