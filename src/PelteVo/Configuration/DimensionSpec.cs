namespace PelteVo.Configuration;

/// <summary>Dimensão de um painel: pixels (referência 96 DPI), percentual do container ou percentual menos pixels.</summary>
public abstract record DimensionSpec;

public sealed record PixelsDimension(int Pixels) : DimensionSpec;

public sealed record PercentDimension(double Percent) : DimensionSpec;

/// <summary>
/// Percent of the container minus SubtractPx. The tests resolve 100%-15px of a 400 height to 385.
/// </summary>
public sealed record PercentMinusPixelsDimension(double Percent, int SubtractPx) : DimensionSpec;
