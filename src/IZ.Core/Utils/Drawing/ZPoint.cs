/*
 * Immutable float points and sizes, and paths built from a list of points.
 */
namespace IZ.Core.Utils.Drawing;

public readonly record struct ZPoint(float X, float Y);

public readonly record struct ZSize(float Width, float Height);

/// <summary>A line through points.</summary>
public record ZPath(params ZPoint[] Points);
