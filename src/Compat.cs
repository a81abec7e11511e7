using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace CalleVio.Win;

/// <summary>
/// Members that newer .NET and Avalonia 12 have and net48 / Avalonia 11 lack, so the code that
/// calls them stays as written.
/// </summary>
internal static class Compat
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) =>
            min > max ? throw new ArgumentException($"{min} > {max}") : value < min ? min : value > max ? max : value;
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Enum)
    {
        public static T[] GetValues<T>() where T : struct, Enum => (T[])Enum.GetValues(typeof(T));
    }

    extension(MailAddress)
    {
        public static bool TryCreate(string address, out MailAddress? result)
        {
            try { result = new MailAddress(address); return true; }
            catch (FormatException) { result = null; return false; }
            catch (ArgumentException) { result = null; return false; }
        }
    }

    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }

    extension(string s)
    {
        public bool EndsWith(char c) => s.Length > 0 && s[s.Length - 1] == c;

        public string ReplaceLineEndings(string replacement) =>
            Regex.Replace(s, "\r\n|[\r\n\f\u0085\u2028\u2029]", replacement);

        public bool Contains(string value, StringComparison comparison) => s.IndexOf(value, comparison) >= 0;
    }

    extension<T>(Task<T> task)
    {
        public async Task<T> WaitAsync(TimeSpan timeout)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout)) != task) throw new TimeoutException();
            return await task;
        }
    }

    extension(HttpMethod)
    {
        public static HttpMethod Patch => new("PATCH");
    }

    extension(HttpRequestException e)
    {
        /// <summary>net48 keeps the status only in EnsureSuccessStatusCode's message; a transport
        /// fault has none.</summary>
        public HttpStatusCode? StatusCode =>
            Regex.Match(e.Message, @"success: (\d{3})") is { Success: true } m ? (HttpStatusCode)int.Parse(m.Groups[1].Value) : null;
    }

    extension(Avalonia.Controls.TextBox box)
    {
        public string? PlaceholderText { get => box.Watermark; set => box.Watermark = value; }
    }
}

/// <summary>The non-generic TaskCompletionSource of newer .NET.</summary>
internal sealed class TaskCompletionSource : TaskCompletionSource<bool>
{
    public bool TrySetResult() => TrySetResult(true);
}
