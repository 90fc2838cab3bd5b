/*
 * Fetches the dashboard settings JSON over HTTP and deserializes it, accepting a document only if
 * it has at least one app. LoadAsync first tries the PRIVATO_SETTINGS_URL environment value, then
 * the given default, and returns the first usable result. LoadFromPrimaryUrlAsync tries just the
 * one URL. Both methods add a cache-busting query parameter before each GET and report failure as
 * InvalidOperationException.
 */
using System.Net.Http;
using System.Text.Json;

namespace PelteVo.Configuration;

public static class SettingsLoader
{
	/// <summary>
	/// Lenient parsing: property names match case-insensitively, and comments and trailing commas
	/// are accepted.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
		ReadCommentHandling = JsonCommentHandling.Skip,
		AllowTrailingCommas = true
	};

	public static async Task<DashboardSettingsDocument> LoadAsync(
		HttpClient http,
		string defaultRemoteUrl,
		CancellationToken cancellationToken = default)
	{
		var envUrl = Environment.GetEnvironmentVariable("PRIVATO_SETTINGS_URL");
		var urlsToTry = new List<string>();
		if (!string.IsNullOrWhiteSpace(envUrl))
		{
			urlsToTry.Add(envUrl.Trim());
		}

		if (!string.IsNullOrWhiteSpace(defaultRemoteUrl))
		{
			urlsToTry.Add(defaultRemoteUrl);
		}

		Exception? lastError = null;
		// Distinct fetches an environment URL equal to the default only once.
		foreach (var remote in urlsToTry.Distinct(StringComparer.OrdinalIgnoreCase))
		{
			try
			{
				var urlToFetch = HttpCacheBuster.AppendToHttpUrl(remote);
				using var response = await http.GetAsync(urlToFetch, cancellationToken);
				response.EnsureSuccessStatusCode();
				var json = await response.Content.ReadAsStringAsync(cancellationToken);
				var document = JsonSerializer.Deserialize<DashboardSettingsDocument>(json, JsonOptions);
				// A null document or an empty Apps list counts as a failure, and the loop moves on
				// to the next URL.
				if (document?.Apps.Count > 0)
				{
					return document;
				}

				// ??= keeps an exception an earlier URL threw rather than replacing it with this
				// generic one. A later thrown exception still overwrites it.
				lastError ??= new InvalidOperationException("Resposta sem apps válidos.");
			}
			catch (Exception ex)
			{
				lastError = ex;
			}
		}

		// Also reached when neither URL was set, and then the inner exception is null.
		throw new InvalidOperationException("Configuração remota indisponível.", lastError);
	}

	/// <summary>Carrega apenas a URL informada (sem fallback de env ou URL padrão do executável).</summary>
	public static async Task<DashboardSettingsDocument> LoadFromPrimaryUrlAsync(
		HttpClient http,
		string primaryRemoteUrl,
		CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(primaryRemoteUrl))
		{
			throw new ArgumentException("URL do settings é obrigatória.", nameof(primaryRemoteUrl));
		}

		try
		{
			var urlToFetch = HttpCacheBuster.AppendToHttpUrl(primaryRemoteUrl.Trim());
			using var response = await http.GetAsync(urlToFetch, cancellationToken);
			response.EnsureSuccessStatusCode();
			var json = await response.Content.ReadAsStringAsync(cancellationToken);
			var document = JsonSerializer.Deserialize<DashboardSettingsDocument>(json, JsonOptions);
			if (document?.Apps.Count > 0)
			{
				return document;
			}
		}
		catch (Exception ex)
		{
			// Any exception, cancellation included, is wrapped here with the URL in the message.
			throw new InvalidOperationException(
				$"Não foi possível carregar o settings da URL \"{primaryRemoteUrl}\".",
				ex);
		}

		// Reached when the response parsed but had no apps. It sits outside the try, so it is not
		// wrapped again.
		throw new InvalidOperationException(
			$"O settings da URL \"{primaryRemoteUrl}\" não contém entradas válidas em apps.");
	}
}
