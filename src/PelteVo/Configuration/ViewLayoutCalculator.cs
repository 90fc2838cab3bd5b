using System;

namespace PelteVo.Configuration;

/// <summary>
/// Pixels do settings são tamanhos em referência 96 DPI (100%). O WebView é redimensionado visualmente
/// pelo driver com o dpiScale real do monitor; converter a partir da escala do Control evita encolher
/// janelas em painéis cheios ("100%-26px") em telas acima de 100%.
/// </summary>
public static class ViewLayoutCalculator
{
	public const int ReferenceDpi = 96;

	/// <summary>
	/// 100 design pixels at 144 DPI gives 150. A non-positive DPI counts as 96.
	/// </summary>
	public static int ScaleDesignPixels(int designPixels, int deviceDpi)
	{
		var dpi = deviceDpi > 0 ? deviceDpi : ReferenceDpi;
		return (int)Math.Round(designPixels * dpi / (double)ReferenceDpi);
	}

	public static int ResolveWidth(DimensionSpec spec, int containerWidth, int deviceDpi)
	{
		// Percentages use the container size unscaled and truncate; only pixel parts follow DPI.
		// "100%-26px" on 1000 at 144 DPI gives 1000 - 39 = 961. Every result is at least 1.
		return spec switch
		{
			PixelsDimension px => Math.Max(1, ScaleDesignPixels(px.Pixels, deviceDpi)),
			PercentDimension d => Math.Max(1, (int)(containerWidth * d.Percent / 100.0)),
			PercentMinusPixelsDimension d => Math.Max(
				1,
				(int)(containerWidth * d.Percent / 100.0) - ScaleDesignPixels(d.SubtractPx, deviceDpi)),
			_ => Math.Max(1, containerWidth)
		};
	}

	public static int ResolveHeight(DimensionSpec spec, int containerHeight, int deviceDpi)
	{
		return spec switch
		{
			PixelsDimension px => Math.Max(1, ScaleDesignPixels(px.Pixels, deviceDpi)),
			PercentDimension d => Math.Max(1, (int)(containerHeight * d.Percent / 100.0)),
			PercentMinusPixelsDimension d => Math.Max(
				1,
				(int)(containerHeight * d.Percent / 100.0) - ScaleDesignPixels(d.SubtractPx, deviceDpi)),
			_ => Math.Max(1, containerHeight)
		};
	}
}
