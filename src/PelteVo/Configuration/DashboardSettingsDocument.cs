/*
 * Root of the settings JSON; Apps defaults to an empty list.
 */
namespace PelteVo.Configuration;

public sealed class DashboardSettingsDocument
{
	public List<DashboardAppEntry> Apps { get; set; } = new();
}
