namespace MitaNia.Core;

/// <summary>What an attached point cloud shows: how many points, coloured how, smoothed how far.</summary>
public sealed record CadPointCloudData(int PointCount, string ColorMode, int Smoothing);
