/*
 * Immutable bundle of one entity's pipe sizing and flow figures, fixture count, recommended size
 * and problem list.
 */
using System.Collections.Generic;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// Record equality compares Problems by list reference, so results with identical problem texts in
/// separate lists are unequal.
/// </summary>
public sealed record MepDrainResult(
    CadEntity Entity,
    MepPart Part,
    string Size,
    double Slope,
    bool Stack,
    double Units,
    double Flow,
    double Capacity,
    double Filling,
    double Velocity,
    int Fixtures,
    string Recommended,
    List<string> Problems);
