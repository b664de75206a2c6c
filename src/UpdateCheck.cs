using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using BravoTra.Diagnostics;

namespace MartianMortars;

/// <summary>
/// Asks the site, once in a while, if there's a newer game (downloads/version.json).
/// Quietly at startup, then every few hours. Nothing is ever installed from here.
/// </summary>
public sealed class UpdateCheck
{
    /// <summary>The published download page.</summary>
    public const string DownloadUrl = "https://updates.example/martianmortars/";

    /// <summary>The published file that names the newest game.</summary>
    public const string VersionUrl = "https://updates.example/martianmortars/downloads/version.json";

    private const double FirstLookSeconds = 10;

    private const double RepeatHours = 6;
    private const string SiteHost = "updates.example";
    private const string PagePath = "/martianmortars/";

    public enum Status { Off, NotYet, Checking, Latest, Available, Unknown }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Where the version file is.</summary>
    private readonly string _versionUrl;

    public Status State { get; private set; }

    /// <summary>The newest version that was found.</summary>
    public Version? Newest { get; private set; }

    /// <summary>Where to point gamers when there's a newer one; the product page until the file names another.</summary>
    public string PageUrl { get; private set; } = DownloadUrl;

    /// <summary>The game's own version.</summary>
    public static Version Running { get; } = Trim(Assembly.GetEntryAssembly()?.GetName().Version);

    public DateTime? CheckedAt { get; private set; }

    /// <summary>What didn't work, in a form a gamer can read.</summary>
    public string Problem { get; private set; } = "";

    private bool _enabled;
    private bool _busy;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromHours(RepeatHours) };
    private readonly DispatcherTimer _first = new() { Interval = TimeSpan.FromSeconds(FirstLookSeconds) };

    public UpdateCheck(bool enabled, string? versionUrl = null)
    {
        _enabled = enabled;
        _versionUrl = versionUrl ?? VersionUrl;
        State = enabled ? Status.NotYet : Status.Off;
        // Stopped first so it fires once.
        _first.Tick += async (_, _) => { _first.Stop(); await CheckAsync(); };
        _timer.Tick += async (_, _) => await CheckAsync();
    }

    /// <summary>Raised whenever the state changes.</summary>
    public event Action? Changed;

    /// <summary>Begin listening: start the timer; unless it's turned off, the first reading comes in ten seconds.</summary>
    public void Start()
    {
        // The repeat runs even when switched off; its ticks then only report Off, and turning the
        // box on needs no restart.
        _timer.Start();
        if (_enabled) _first.Start();
    }

    public void Stop()
    {
        _first.Stop();
        _timer.Stop();
    }

    /// <summary>
    /// The box switches it on or off. Turned on, we ask right now and quietly: an answer that stays
    /// "Unknown" until the repeat fires hours from now isn't one.
    /// </summary>
    public async Task SetEnabledAsync(bool enabled)
    {
        _enabled = enabled;
        if (enabled) await CheckAsync();
        else Set(Status.Off);
    }

    /// <summary>
    /// One look at the published version. Quiet: nothing is asked of the gamer either way.
    /// </summary>
    public async Task CheckAsync(bool asked = false)
    {
        // The flag is set before the first await, so a tick or a box toggle during a pending
        // request returns here rather than sending a second one.
        if (_busy) return;                      // a check is already on the wire
        // A check the gamer asked for runs even while switched off.
        if (!asked && !_enabled) { Set(Status.Off); return; }   // switched off, and nobody asked for this one
        _busy = true;
        Set(Status.Checking);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _versionUrl);
            request.Headers.UserAgent.ParseAdd($"MartianMortars/{Running}");
            // Without this, a cache between us and the site could keep serving an old file.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var answer = await Http.SendAsync(request);
            answer.EnsureSuccessStatusCode();
            var (published, page) = Read(await answer.Content.ReadAsStringAsync());
            // All results are stored before Set, so Changed handlers read the new values.
            Newest = published;
            PageUrl = page;
            Problem = "";
            CheckedAt = DateTime.Now;
            Set(IsNewer(published, Running) ? Status.Available : Status.Latest);
        }
        catch (Exception exc) when (exc is HttpRequestException or TaskCanceledException or JsonException or FormatException or InvalidOperationException)
        {
            // "couldn't reach it", in whatever form the wire offers it. We say WHAT happened,
            // so the gamer and whoever reads the log after know what's wrong.
            AppLog.Warn($"Update check failed: {exc.GetType().Name}: {exc.Message}");
            // The 15-second HttpClient timeout surfaces as a cancellation, whose own message means
            // little to a gamer.
            Problem = exc is TaskCanceledException ? $"{SiteHost} didn't answer in time" : exc.Message.TrimEnd('.');
            CheckedAt = DateTime.Now;
            Set(Status.Unknown);
        }
        finally { _busy = false; }
    }

    private void Set(Status state)
    {
        State = state;
        Changed?.Invoke();
    }

    /// <summary>
    /// The file the site publishes: <c>{"version":"1.4.0","page":"https://updates.example/martianmortars/"}</c>.
    /// The version has to be one the game can read.
    /// </summary>
    public static (Version Version, string Page) Read(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A root that isn't an object, or a version that isn't a string, counts as no version at
        // all.
        var text = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
        // A leading "v" is allowed, so " v1.4.0 " reads as 1.4.0. A blank or unreadable version
        // throws, and CheckAsync reports it as Unknown.
        if (string.IsNullOrWhiteSpace(text) || !Version.TryParse(text.Trim().TrimStart('v', 'V'), out var version))
            throw new FormatException($"The version file names no version the game can read (\"{text}\").");
        var page = DownloadUrl;
        if (root.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.String &&
            Uri.TryCreate(p.GetString(), UriKind.Absolute, out var addr) && addr.Scheme == Uri.UriSchemeHttps &&
            (addr.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase) || addr.Host.Equals("www." + SiteHost, StringComparison.OrdinalIgnoreCase)) &&
            addr.AbsolutePath.StartsWith(PagePath, StringComparison.OrdinalIgnoreCase))
            page = addr.ToString();   // a page we serve, or the product page: never someone else's
        return (Trim(version), page);
    }

    /// <summary>Whether the published version is newer than the running one.</summary>
    public static bool IsNewer(Version published, Version running) => Trim(published) > Trim(running);

    private static Version Trim(Version? version) => version == null ? new Version(0, 0, 0) : new Version(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));
}
