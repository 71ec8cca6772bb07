/*
 * Checks a release server for the latest published release and compares its tag with the running
 * assembly's version. The constructor builds the latest-release URL once, and CheckAsync fetches
 * it and reads the JSON into a private record holding only the tag and page link. CheckAsync then
 * parses the tag and wraps the comparison in a Result. Network errors, timeouts and unreadable
 * JSON become failure results instead of exceptions.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.Update;

/// <summary>
/// Interroge l'API GitHub Releases pour la dernière version publiée. Ne télécharge ni n'installe
/// rien : le choix de l'utilisateur reste souverain.
/// </summary>
public sealed class GitHubUpdateService : IUpdateService
{
    private readonly HttpClient _http;
    private readonly ILogger<GitHubUpdateService> _logger;
    private readonly Uri _releasesApi;

    public GitHubUpdateService(HttpClient http, ILogger<GitHubUpdateService> logger, string repository = "example-owner/example-app")
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The repository is inserted into the path as given, so it must be "owner/name". The
        // NORLELIN_RELEASES_API setting names another release server (unset: api.github.com).
        var api = Environment.GetEnvironmentVariable("NORLELIN_RELEASES_API") is { Length: > 0 } configured
            ? configured.TrimEnd('/')
            : "https://api.github.com";
        _releasesApi = new Uri($"{api}/repos/{repository}/releases/latest");
    }

    public async Task<Result<UpdateInfo>> CheckAsync(CancellationToken cancellationToken = default)
    {
        var current = CurrentVersion();
        try
        {
            var release = await _http.GetFromJsonAsync<GitHubRelease>(_releasesApi, cancellationToken).ConfigureAwait(false);
            // A JSON body of null or a release without tag_name both end here, with no error code.
            if (release?.TagName is null)
            {
                return Result.Failure<UpdateInfo>("La réponse du serveur de versions est inexploitable.");
            }

            if (!TryParseVersion(release.TagName, out var latest))
            {
                return Result.Failure<UpdateInfo>($"Numéro de version illisible : « {release.TagName} ».");
            }

            var info = new UpdateInfo(
                IsUpdateAvailable: latest > current,
                LatestVersion: latest,
                CurrentVersion: current,
                DownloadUrl: release.HtmlUrl is { } url ? new Uri(url) : null,
                ReleaseNotesUrl: release.HtmlUrl is { } notes ? new Uri(notes) : null);
            return Result.Success(info);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogInformation(ex, "Vérification de mise à jour impossible.");
            return Result.Failure<UpdateInfo>("Impossible de contacter le serveur de versions. Vérifiez votre connexion.", UpdateErrorCodes.NetworkUnavailable);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Result.Failure<UpdateInfo>("Le serveur de versions n'a pas répondu à temps.", UpdateErrorCodes.Timeout);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Réponse du serveur de versions illisible.");
            return Result.Failure<UpdateInfo>("La réponse du serveur de versions est illisible.");
        }
    }

    private static Version CurrentVersion()
    {
        // With no assembly version, any tag above 0.0.0 counts as an update.
        return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
    }

    private static bool TryParseVersion(string tag, out Version version)
    {
        // « v1.2.0 » ou « 1.2.0 » — le préfixe « v » n'est pas un chiffre.
        return Version.TryParse(tag.TrimStart('v', 'V'), out version!);
    }

    private sealed record GitHubRelease
    {
        [JsonPropertyName("tag_name")]
        public string? TagName { get; init; }

        [JsonPropertyName("html_url")]
        public string? HtmlUrl { get; init; }
    }
}
