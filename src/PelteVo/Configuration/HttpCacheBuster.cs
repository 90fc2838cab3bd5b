namespace PelteVo.Configuration;

public static class HttpCacheBuster
{
	public const string QueryKey = "_privato_nocache";

	/// <summary>
	/// Acrescenta um parâmetro único para evitar cache em GET (settings e URLs http/https dos painéis).
	/// </summary>
	public static string AppendToHttpUrl(string url)
	{
		// Whitespace-only input is returned untrimmed; other non-http input is returned trimmed
		// but unchanged.
		if (string.IsNullOrWhiteSpace(url))
		{
			return url;
		}

		var trimmed = url.Trim();
		if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
			&& !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
		{
			return trimmed;
		}

		var hashIndex = trimmed.IndexOf('#');
		var baseUrl = hashIndex >= 0 ? trimmed[..hashIndex] : trimmed;
		var suffix = hashIndex >= 0 ? trimmed[hashIndex..] : "";
		var nonce = Guid.NewGuid().ToString("N");
		var sep = baseUrl.Contains('?', StringComparison.Ordinal) ? '&' : '?';

		return $"{baseUrl}{sep}{QueryKey}={nonce}{suffix}";
	}
}
