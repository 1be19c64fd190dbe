/*
 * Keeps the trial count and the activated key in a JSON state file that is loaded once at
 * construction and rewritten after each change. GetStatus derives the state from that data, and
 * RecordConversions adds converted files to the trial count. Activate checks a key's form locally,
 * then posts it to the server, and stores it only on a positive answer. Reads and updates of the
 * data happen under one lock, but the network call does not.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using WpdConverter.Core.Models;
using WpdConverter.Core.Services;

namespace WpdConverter.Core.Licensing;

/// <summary>
/// The 25-file trial and key activation. Only the activation service's yes turns Licensed on;
/// the state (the activated key and the trial files used) is a JSON file in the DataFolder.
/// </summary>
public class LicenseManager
{
    private const int TrialFileLimit = 25;
    /// <summary>
    /// One client is shared by all instances; its 20-second timeout surfaces as
    /// TaskCanceledException, which Activate reports as an unreachable server.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly ProductProfile _product;
    private readonly object _lock = new();
    private LicenseData _data;

    public LicenseManager(ProductProfile product)
    {
        _product = product;
        // A missing or unreadable file gives a fresh record with no key and zero trial files used.
        _data = JsonFile.Read<LicenseData>(StatePath);
    }

    private string StatePath => Path.Combine(_product.DataFolder, "license.json");

    public LicenseStatus GetStatus()
    {
        lock (_lock)
        {
            // Any stored key means licensed, and the trial count is then ignored.
            if (!string.IsNullOrEmpty(_data.Key))
                return new LicenseStatus(LicenseState.Licensed, 0);
            // Clamped because usage can pass the limit: 23 used plus a batch of 5 gives 28, so 0
            // remain and the state is TrialExpired.
            var remaining = Math.Max(0, TrialFileLimit - _data.TrialFilesUsed);
            return new LicenseStatus(remaining > 0 ? LicenseState.Trial : LicenseState.TrialExpired, remaining);
        }
    }

    public void RecordConversions(int count)
    {
        lock (_lock)
        {
            // Licensed users and non-positive counts cause no write.
            if (!string.IsNullOrEmpty(_data.Key) || count <= 0)
                return;
            _data = _data with { TrialFilesUsed = _data.TrialFilesUsed + count };
            Save();
        }
    }

    /// <summary>Checks the key's form, then asks the activation service; blocks until it answers.</summary>
    public ActivationResult Activate(string key)
    {
        // Normalizing first lets " lots-ab12-cd34-ef56 " match and be stored as
        // LOTS-AB12-CD34-EF56.
        key = key.Trim().ToUpperInvariant();
        // Escaping keeps any regex characters in the prefix literal; the rest needs exactly three
        // dash-separated groups of four capital letters or digits.
        var pattern = "^" + Regex.Escape(_product.LicensePrefix) + "(-[A-Z0-9]{4}){3}$";
        if (!Regex.IsMatch(key, pattern))
            return new ActivationResult(false, $"The license key format is invalid. Keys look like {_product.LicensePrefix}-XXXX-XXXX-XXXX.");

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _product.LicenseServerUrl)
            {
                Content = JsonContent.Create(new { key, product = _product.LicensePrefix })
            };
            using var response = HttpClient.Send(request);
            using var reader = new StreamReader(response.Content.ReadAsStream());
            // The body is read whatever the status, so the server's error text can be shown.
            var answer = ReadAnswer(reader.ReadToEnd());
            // Both a success status and a JSON true are needed; a 200 with valid false or missing
            // is a rejection.
            if (response.IsSuccessStatusCode && answer.Valid)
            {
                lock (_lock)
                {
                    _data = _data with { Key = key };
                    Save();
                }
                return new ActivationResult(true, null);
            }
            return new ActivationResult(false, answer.Error ?? "The license key was not accepted.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ActivationResult(false, "Could not reach the license server. Please check your internet connection and try again.");
        }
    }

    private static (bool Valid, string? Error) ReadAnswer(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // Only a JSON true counts; the string "true" or the number 1 do not.
            var valid = root.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True;
            var error = root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            return (valid, error);
        }
        catch (JsonException)
        {
            // A body that is not JSON reads as rejected with no message, so the generic text is
            // shown.
            return (false, null);
        }
    }

    private void Save() => JsonFile.Write(StatePath, _data);

    /// <summary>
    /// The persisted shape: a renamed property makes older files read it as its default.
    /// </summary>
    private record LicenseData
    {
        public string? Key { get; init; }
        public int TrialFilesUsed { get; init; }
    }
}
