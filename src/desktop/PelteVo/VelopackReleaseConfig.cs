namespace PelteVo;

/// <summary>
/// Feed de atualização para o Velopack. Defina <c>PRIVATO_UPDATE_URL</c> para sobrescrever;
/// caso contrário use o padrão abaixo. Não coloque credenciais no código.
/// </summary>
internal static class VelopackReleaseConfig
{
    /// <summary>Feed padrão. Sobrescreva com variável de ambiente se precisar de outro host.</summary>
    public const string DefaultUpdateFeedUrl = "https://updates.dashboard.example/app-dashboard/releases";

    /// <returns>URL base do feed ou <c>null</c> se não configurada (atualizador não é iniciado).</returns>
    public static string? GetUpdateFeedUrl()
    {
        var env = Environment.GetEnvironmentVariable("PRIVATO_UPDATE_URL");
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env.Trim().TrimEnd('/');
        }

        if (!string.IsNullOrWhiteSpace(DefaultUpdateFeedUrl))
        {
            return DefaultUpdateFeedUrl.Trim().TrimEnd('/');
        }

        return null;
    }
}
