/*
 * Asks the server's version manifest whether a newer release of one application exists, and
 * downloads a release file into the temp folder. VerifierAsync reports every failure through
 * Erreur rather than throwing, while TelechargerAsync lets its errors reach the caller.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BraneRo
{
    public record ResultatVerificationMiseAJour(
        bool DisponibleNouvelleVersion,
        string? VersionServeur,
        string? UrlTelechargement,
        string? Erreur = null);

    public static class MiseAJourVerificateur
    {
        /// <summary>
        /// Rebuilt from ServeurConfig.UrlBase on every access.
        /// </summary>
        private static string UrlVersionJson => ServeurConfig.UrlBase + "/version.json";

        public static async Task<ResultatVerificationMiseAJour> VerifierAsync(
            string cleApplication,
            Version versionLocale)
        {
            try
            {
                using var gestionnaire = new HttpClientHandler
                {
                    CheckCertificateRevocationList = false,
                };

                using var client = new HttpClient(gestionnaire);
                // Cancellation after five seconds throws, and the catch turns that into an Erreur
                // result.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));

                var json = await client.GetStringAsync(UrlVersionJson, cts.Token);
                using var doc = JsonDocument.Parse(json);

                // A missing key or a section that is not an object means no update, with no error
                // set.
                if (!doc.RootElement.TryGetProperty(cleApplication, out var section)
                    || section.ValueKind != JsonValueKind.Object)
                    return new ResultatVerificationMiseAJour(false, null, null);

                var versionStr = section.TryGetProperty("version", out var v) ? v.GetString() : null;
                var url = section.TryGetProperty("url", out var u) ? u.GetString() : null;

                // Version compares numerically, so server 1.2.10 beats local 1.2.9, and server
                // 1.2.0 also beats 1.2, whose unset build part is -1.
                if (versionStr is null || !Version.TryParse(versionStr, out var versionServeur))
                    return new ResultatVerificationMiseAJour(false, null, null);

                // Availability does not depend on url, so it may be true while UrlTelechargement
                // is null.
                return new ResultatVerificationMiseAJour(
                    versionServeur > versionLocale,
                    versionStr,
                    url);
            }
            catch (Exception ex)
            {
                return new ResultatVerificationMiseAJour(false, null, null, ex.Message);
            }
        }

        public static async Task<string?> TelechargerAsync(string url, string nomFichier)
        {
            var cheminTemp = Path.Combine(Path.GetTempPath(), nomFichier);

            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            // Holds the whole file in memory before writing it, and an existing file of that name
            // is overwritten.
            var bytes = await client.GetByteArrayAsync(url);
            await File.WriteAllBytesAsync(cheminTemp, bytes);

            return cheminTemp;
        }
    }
}
