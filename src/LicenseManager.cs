/*
 * Decides at startup whether the application may run under its license. It first checks the
 * enforcement and key settings, then loads the stored signed envelope and validates it locally
 * against the installation id and the required edition. An online check runs only when the local
 * result allows use, a check is due and an endpoint is configured. In that case it posts a check
 * request and validates the server's signed reply. A reply that does not fail on its signature is
 * saved and becomes CurrentLease; network, cancellation or JSON errors fall back to the local
 * result with a changed message.
 */
using System.Net.Http.Json;

namespace AccountingSuite.Licensing;

public sealed class LicenseManager
{
    private readonly LicenseCryptography _cryptography;
    private readonly TimeProvider _clock;
    private readonly HttpClient _httpClient;
    private readonly LicenseRuntimeOptions _options;

    public LicenseManager(LicenseRuntimeOptions options, HttpClient httpClient, TimeProvider? timeProvider = null)
    {
        _options = options;
        _httpClient = httpClient;
        _cryptography = new LicenseCryptography();
        _clock = timeProvider ?? TimeProvider.System;
    }

    public LicenseLease? CurrentLease { get; private set; }

    public async Task<LicenseValidationResult> ValidateStartupAsync(
        LicenseEdition requiredEdition,
        string applicationVersion,
        CancellationToken cancellationToken = default)
    {
        // With enforcement off, use is allowed without reading any license, and the failure code
        // is still EnforcementNotConfigured.
        if (!_options.Enforce)
        {
            return new LicenseValidationResult(
                true,
                LicenseFailure.EnforcementNotConfigured,
                "Лицензирането е изключено за тази среда.",
                null,
                false);
        }

        // Enforcement without a public key refuses use, because no signature can be checked.
        if (string.IsNullOrWhiteSpace(_options.PublicKeyPem))
        {
            return new LicenseValidationResult(
                false,
                LicenseFailure.EnforcementNotConfigured,
                "Не е конфигуриран публичен ключ за проверка на лицензите.",
                null,
                false);
        }

        // The installation id is obtained before the license is loaded, and the same value goes to
        // local validation and to the server request.
        var installationId = new InstallationIdentity(_options.InstallationDirectory).GetOrCreate();
        var store = new LicenseFileStore(_options.LicenseFilePath);
        var envelope = store.Load();

        if (envelope is null)
        {
            return new LicenseValidationResult(
                false,
                LicenseFailure.Missing,
                "Не е намерен активиран лиценз.",
                null,
                false);
        }

        var validator = new LicenseValidator(_cryptography, _clock);
        var localResult = validator.Validate(envelope, _options.PublicKeyPem, installationId, requiredEdition);
        // Set before any network call, so every fallback path below leaves the local lease as
        // CurrentLease.
        CurrentLease = localResult.Lease;

        // The local result is returned when it is refused, when no check is due, or when no
        // endpoint exists. For example, allowed plus due plus a null endpoint keeps the result and
        // only replaces its message.
        if (!localResult.IsAllowed || !localResult.OnlineCheckDue || _options.CheckEndpoint is null)
        {
            if (localResult.IsAllowed && localResult.OnlineCheckDue && _options.CheckEndpoint is null)
            {
                return localResult with { Message = "Лицензът е валиден, но онлайн проверката е дължима." };
            }

            return localResult;
        }

        try
        {
            using var response = await _httpClient.PostAsJsonAsync(
                _options.CheckEndpoint,
                new LicenseCheckRequest(installationId, Environment.MachineName, applicationVersion, requiredEdition),
                cancellationToken);
            // A non-success status throws HttpRequestException, which the filter below turns into
            // the local fallback.
            response.EnsureSuccessStatusCode();

            var refreshed = await response.Content.ReadFromJsonAsync<SignedLicenseEnvelope>(cancellationToken);
            if (refreshed is null)
            {
                return localResult with { Message = "Лицензният сървър върна празен отговор." };
            }

            var refreshedResult = validator.Validate(refreshed, _options.PublicKeyPem, installationId, requiredEdition);
            // Only a signature failure discards the reply; any other outcome, refusals included,
            // is saved and returned.
            if (refreshedResult.Failure == LicenseFailure.InvalidSignature)
            {
                return localResult with { Message = "Отговорът на лицензния сървър няма валиден подпис." };
            }

            store.Save(refreshed);
            CurrentLease = refreshedResult.Lease;
            return refreshedResult;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Cancellation through the token or a timeout surfaces as TaskCanceledException;
            // exception types outside the filter still propagate.
            return localResult with
            {
                Message = "Лицензният сървър временно не е достъпен; използва се валидният локален период."
            };
        }
    }
}
