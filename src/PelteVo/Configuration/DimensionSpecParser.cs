//Parser de dimensões: número = pixels; string = "50%", "100%", "100%-15px"
using System.Globalization;
using System.Text.Json;

namespace PelteVo.Configuration;

public static class DimensionSpecParser
{
	public static DimensionSpec Parse(JsonElement el)
	{
		return el.ValueKind switch
		{
			JsonValueKind.Number => new PixelsDimension(el.GetInt32()),
			JsonValueKind.String => ParseString(el.GetString() ?? "100%"),
			_ => throw new JsonException("width/height must be a number or string.")
		};
	}

	public static DimensionSpec ParseString(string s)
	{
		s = s.Trim();
		// An empty or whitespace-only string means full size, 100%.
		if (string.IsNullOrEmpty(s))
		{
			return new PercentDimension(100);
		}

		var pctIdx = s.IndexOf('%');
		// pctIdx > 0 needs at least one character before '%', so a string that starts with '%'
		// skips the subtraction form.
		if (pctIdx > 0)
		{
			var afterPct = s[(pctIdx + 1)..].TrimStart();
			// Example: "100%-15px" gives pctIdx 3 and afterPct "-15px", so subPx is 15 and pct is
			// 100, giving PercentMinusPixelsDimension(100, 15).
			if (afterPct.StartsWith('-') && s.EndsWith("px", StringComparison.OrdinalIgnoreCase))
			{
				var pPart = s[..pctIdx].Trim();
				var subPx = int.Parse(afterPct[1..].Trim().Replace("px", "", StringComparison.OrdinalIgnoreCase).Trim(), CultureInfo.InvariantCulture);
				var pct = double.Parse(pPart, CultureInfo.InvariantCulture);

				return new PercentMinusPixelsDimension(pct, subPx);
			}
		}

		// Example: "50%" parses "50" and gives PercentDimension(50).
		if (s.EndsWith('%'))
		{
			return new PercentDimension(double.Parse(s[..^1].Trim(), CultureInfo.InvariantCulture));
		}

		if (int.TryParse(s, CultureInfo.InvariantCulture, out var px))
		{
			return new PixelsDimension(px);
		}

		// Text that matches none of the forms, such as "auto", falls back to 100%.
		return new PercentDimension(100);
	}
}
