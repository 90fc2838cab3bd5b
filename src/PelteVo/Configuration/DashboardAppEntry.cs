/*
 * One dashboard panel: its id, URL, inject list and view layout, each defaulting to empty or new.
 */
namespace PelteVo.Configuration;

public sealed class DashboardAppEntry
{
	public string Id { get; set; } = "";

	public string Url { get; set; } = "";

	public List<string> Inject { get; set; } = new();

	public DashboardViewConfig View { get; set; } = new();
}
