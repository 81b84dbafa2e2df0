using System.IO.Compression;
using System.Text.Json;
using MitaNia.Core;

namespace VectorMEP;

/// <summary>
/// Product and Variant are either both set or both null; a null pair places a generic part. Height
/// defaults to NaN so that an unset height can be told apart from a real zero and replaced by the
/// mounting's default.
/// </summary>
public sealed record MepInstallChoice(
    /// <summary>The product, or null to place generically.</summary>
    MepProduct? Product,
    /// <summary>The sized variant, or null to place generically.</summary>
    MepProductVariant? Variant,
    bool FromLibrary = false,
    string System = "",
    MepMounting Mounting = MepMounting.OnEnd,
    /// <summary>Millimetres above the storey floor.</summary>
    double Height = double.NaN,
    /// <summary>Degrees the product is turned.</summary>
    double Angle = 0,
    double Collar = 0,
    string? Symbol = null);

/// <summary>What a mounting does: where the product sits and which way it turns.</summary>
public static class MepMountings
{
    /// <summary>The height a product is dropped at for a storey, in millimetres.</summary>
    public static double DefaultHeight(MepMounting mounting, MepStorey storey) => mounting switch
    {
        MepMounting.Ceiling => storey.Height,
        MepMounting.Wall => Math.Max(storey.Height - 300, 0),
        MepMounting.Sill => 900,
        _ => 0,
    };

    /// <summary>The code letter a mounting leaves on a fitting.</summary>
    public static string Code(MepMounting mounting) => mounting switch
    {
        MepMounting.Ceiling => "C",
        MepMounting.Wall => "W",
        MepMounting.Floor => "F",
        _ => "",
    };

    /// <summary>What a mounting is called.</summary>
    public static string Title(MepMounting mounting) => mounting switch
    {
        MepMounting.OnEnd => "On duct end",
        MepMounting.Ceiling => "Ceiling",
        MepMounting.Wall => "Wall",
        MepMounting.Sill => "Sill",
        _ => "Floor",
    };

    /// <summary>The system type a product belongs to, or null when it belongs to none.</summary>
    public static MepSystemType? SystemType(MepProductClass c) => c switch
    {
        MepProductClass.SupplyTerminal => MepSystemType.SupplyAir,
        MepProductClass.ExtractTerminal => MepSystemType.ExtractAir,
        MepProductClass.OutdoorTerminal => MepSystemType.OutdoorAir,
        MepProductClass.ExhaustTerminal => MepSystemType.ExhaustAir,
        _ => null,
    };

    /// <summary>The product's own up direction turned about its facing by the turn chosen for
    /// it.</summary>
    public static CadPoint Up(CadPoint facing, CadPoint up, double degrees)
    {
        // A turn this close to zero returns the given up vector untouched, which skips building a
        // rotation and renormalising.
        if (Math.Abs(degrees) < 1e-9) return up;
        // Degrees are converted to radians for the rotation about the facing axis through the
        // origin. The result is normalised so rounding in the matrix leaves a unit vector.
        return CadVector.Normalize(CadMatrix3D.Rotation(new CadPoint(), facing, degrees * Math.PI / 180).TransformVector(up));
    }
}
