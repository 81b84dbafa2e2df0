using System;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaNia.Core;

/// <summary>
/// Defines one variable: its name, type, default value and saved flag, with an
/// optional read-only flag, numeric range and description.
/// </summary>
public sealed record CadVariableDefinition(
    string Name,
    CadVariableType Type,
    string Default,
    bool Saved,
    bool ReadOnly = false,
    double Minimum = double.NegativeInfinity,
    double Maximum = double.PositiveInfinity,
    string Description = "");
