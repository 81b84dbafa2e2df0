using System;
using System.Collections.Generic;
using System.Linq;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>One symbol instance placed on a control-circuit page.</summary>
/// <remarks>
/// Poles run left to right, and each pole gives its top pin before its bottom pin.
/// </remarks>
/// <param name="At">The insertion point the pins are placed around.</param>
/// <param name="Rotation">Counter-clockwise, in degrees.</param>
public sealed record MepCdDevice(MepCdKind Kind, string Tag, string Pins, CadPoint At, double Rotation = 0)
{
    /// <summary>
    /// Terminals and PLC points show their pins in the label, e.g. tag X1 with pins "4" gives
    /// "X1:4"; other kinds show the tag alone.
    /// </summary>
    public string Label => Kind == MepCdKind.Terminal || IsPlc ? Tag + ":" + Pins : Tag;

    public bool IsPlc => Kind is MepCdKind.PlcInput or MepCdKind.PlcOutput;

    /// <summary>
    /// Main contacts, breakers, overloads and motors draw three poles; every other kind draws one.
    /// </summary>
    public int Poles =>
        Kind is MepCdKind.MainContact or MepCdKind.Breaker or MepCdKind.Overload or MepCdKind.Motor ? 3 : 1;

    /// <summary>
    /// Half the distance between a symbol's top and bottom pins; page arrows put both pins on the
    /// insertion point.
    /// </summary>
    public double Reach => Kind switch
    {
        MepCdKind.Terminal or MepCdKind.PlcInput or MepCdKind.PlcOutput => 5,
        MepCdKind.PageArrow => 0,
        MepCdKind.Motor => 15,
        _ => 10,
    };

    public bool HasLower => Kind is not (MepCdKind.Motor or MepCdKind.Supply or MepCdKind.PlcInput);

    public bool HasUpper => Kind != MepCdKind.PlcOutput;

    public bool IsCoil => Kind is MepCdKind.Coil or MepCdKind.TimerCoil;

    public bool IsContact =>
        Kind is MepCdKind.ContactNO or MepCdKind.ContactNC
            or MepCdKind.Button or MepCdKind.ButtonNC
            or MepCdKind.MainContact
            or MepCdKind.TimedNO or MepCdKind.TimedNC;

    public bool IsCoilContact =>
        Kind is MepCdKind.ContactNO or MepCdKind.ContactNC
            or MepCdKind.MainContact
            or MepCdKind.TimedNO or MepCdKind.TimedNC;

    public CadPoint Local(double x, double y)
    {
        double angle = Rotation * Math.PI / 180;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        // Standard counter-clockwise rotation about At; Z is kept from the insertion point.
        return new CadPoint(At.X + x * cos - y * sin, At.Y + x * sin + y * cos, At.Z);
    }

    /// <summary>
    /// Poles sit 10 apart, the first (k = 0) 10 left of the insertion point, so a three-pole symbol
    /// has its poles at x = -10, 0 and 10; a single pole stays at x = 0.
    /// </summary>
    public double PoleX(int k) => Poles == 1 ? 0 : (k - 1) * 10;

    public IReadOnlyList<(string, string)> PoleNames
    {
        get
        {
            // Pins is a comma list of "top-bottom" pairs; an entry without exactly one dash names
            // both pins, so "13-14,A1" gives (13,14) and (A1,A1).
            List<(string, string)> names = Pins.Split(',').Select(p =>
            {
                string[] ends = p.Split('-');
                if (ends.Length != 2)
                    return (p.Trim(), p.Trim());
                return (ends[0].Trim(), ends[1].Trim());
            }).ToList();
            // Missing poles repeat the last pair, and an empty list pads with empty names, so
            // indexing up to Poles never fails.
            while (names.Count < Poles)
                names.Add(names.Count > 0 ? names[names.Count - 1] : ("", ""));
            return names;
        }
    }

    /// <summary>
    /// Yields point, pin name, whether it is the top pin, and pole index, skipping ends the kind
    /// does not have.
    /// </summary>
    public IEnumerable<(CadPoint Point, string, bool, int)> PinPoints
    {
        get
        {
            IReadOnlyList<(string, string)> names = PoleNames;
            for (int k = 0; k < Poles; k++)
            {
                if (HasUpper)
                    yield return (Local(PoleX(k), Reach), names[k].Item1, true, k);
                if (HasLower)
                    yield return (Local(PoleX(k), -Reach), names[k].Item2, false, k);
            }
        }
    }

    public CadPoint Top => Local(PoleX(0), Reach);

    public CadPoint Bottom => Local(PoleX(0), -Reach);

    public (string, string) PinNames => PoleNames[0];
}
