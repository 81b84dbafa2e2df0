/*
 * Models a helix around a vertical axis through Base. Its radius changes linearly from BaseRadius
 * to TopRadius as it rises to Height, and Curve samples it as a polyline.
 */
using System;
using System.Collections.Generic;

namespace MitaNia.Core;

public sealed record CadHelixShape98(CadPoint Base, double BaseRadius, double TopRadius, double Height, double Turns, double StartAngle, bool CounterClockwise)
{
  /// <summary>
  /// Sweeps Turns full revolutions, and the sign sets the direction: 2 clockwise turns from 0 end
  /// at -4π.
  /// </summary>
  double EndAngle => StartAngle + (CounterClockwise ? 1d : -1d) * Turns * Math.Tau;
  public CadPoint Start => Base + new CadPoint(BaseRadius * Math.Cos(StartAngle), BaseRadius * Math.Sin(StartAngle), 0);
  public CadPoint End => Base + new CadPoint(TopRadius * Math.Cos(EndAngle), TopRadius * Math.Sin(EndAngle), Height);
  public CadPoint TopCenter => Base + new CadPoint(0, 0, Height);
  public CadPoint EndDirection => new(Math.Cos(EndAngle), Math.Sin(EndAngle), 0);
  public List<CadPoint> Curve()
  {
    // Uses about 36 samples per turn, clamped to 8..4096, so 0.1 turns gives ceil(3.6) = 4, which
    // is raised to 8.
    var steps = (int)Math.Clamp(Math.Ceiling(Turns * 36), 8, 4096);
    var pts = new List<CadPoint>(steps + 1);
    for (var i = 0; i <= steps; i++)
    {
      var t = i / (double)steps;
      var angle = StartAngle + (EndAngle - StartAngle) * t;
      var radius = BaseRadius + (TopRadius - BaseRadius) * t;
      pts.Add(Base + new CadPoint(radius * Math.Cos(angle), radius * Math.Sin(angle), Height * t));
    }
    return pts;
  }
}
