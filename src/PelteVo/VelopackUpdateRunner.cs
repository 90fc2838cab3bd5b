/*
 * Checks a Velopack update feed and downloads a newer package when one exists. It reports the
 * result as a VelopackUpdateOutcome instead of throwing, except on cancellation.
 * StartDelayedBackgroundCheck runs this on a background task after an eight-second delay, using
 * the feed URL from VelopackReleaseConfig. It calls the supplied callback with a title and a
 * message only when a package was downloaded and no cancellation was requested.
 */
using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;

namespace PelteVo;

internal enum VelopackUpdateResult
{
	NotInstalled,
	UpToDate,
	Downloaded,
	Failed,
}

/// <summary>
/// ErrorDetail is set only for Failed.
/// </summary>
internal sealed record VelopackUpdateOutcome(VelopackUpdateResult Result, string? ErrorDetail);

internal static class VelopackUpdateRunner
{
	/// <summary>Verifica atualizações (feed HTTPS) e baixa o pacote se houver versão nova.</summary>
	public static async Task<VelopackUpdateOutcome> TryCheckAndDownloadAsync(string feedUrl, CancellationToken ct)
	{
		try
		{
			var mgr = new UpdateManager(feedUrl);
			// An app that isn't installed returns here, before any network call.
			if (!mgr.IsInstalled)
			{
				return new VelopackUpdateOutcome(VelopackUpdateResult.NotInstalled, null);
			}

			// The check call takes no token, so WaitAsync makes waiting on it cancellable.
			var info = await mgr.CheckForUpdatesAsync().WaitAsync(ct).ConfigureAwait(false);
			if (info is null)
			{
				return new VelopackUpdateOutcome(VelopackUpdateResult.UpToDate, null);
			}

			await mgr.DownloadUpdatesAsync(info, static _ => { }, ct).ConfigureAwait(false);
			return new VelopackUpdateOutcome(VelopackUpdateResult.Downloaded, null);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (NotInstalledException)
		{
			return new VelopackUpdateOutcome(VelopackUpdateResult.NotInstalled, null);
		}
		catch (Exception ex)
		{
			// Detail is the exception message, plus the inner message on a new line when there is
			// one.
			var details = ex.Message.Trim();
			if (ex.InnerException is { } inner)
			{
				details = details + Environment.NewLine + inner.Message.Trim();
			}

			return new VelopackUpdateOutcome(VelopackUpdateResult.Failed, details);
		}
	}

	/// <summary>
	/// Aguarda alguns segundos e depois tenta atualizar em segundo plano (sem popup ao usuário).
	/// </summary>
	public static void StartDelayedBackgroundCheck(CancellationToken ct, Action<string, string> onDownloadedBalloon)
	{
		var url = VelopackReleaseConfig.GetUpdateFeedUrl();
		if (url is null)
		{
			return;
		}

		// Cancellation during the delay or the check ends the task quietly through the empty catch
		// below.
		_ = Task.Run(async () =>
		{
			try
			{
				await Task.Delay(8_000, ct).ConfigureAwait(false);
				var outcome = await TryCheckAndDownloadAsync(url, ct).ConfigureAwait(false);
				if (outcome is { Result: VelopackUpdateResult.Downloaded } && !ct.IsCancellationRequested)
				{
					onDownloadedBalloon?.Invoke(
						"PelteVo",
						"Nova versão baixada. Reinicie o app para aplicar.");
				}
			}
			catch (OperationCanceledException)
			{
			}
		}, ct);
	}
}
