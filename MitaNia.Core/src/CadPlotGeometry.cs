/*
 * Holds the options for one plot and turns them into a world-to-paper transform. CadPlotSettings
 * carries printer, paper, scale, margin, window and style options, checks their ranges, and
 * compares two sets field by field. CadNamedPageSetup pairs a name with its own copy of settings.
 * CadPlotMapping.TryCalculate validates the settings first, then derives a scale and paper offset
 * from the source extents; ToPaper and ToWorld apply that transform and its inverse.
 * CadPlotStyleEntry stores one plot style, with a packed integer colour that Color decodes and
 * encodes.
 */
using System;

namespace MitaNia.Core;

public sealed class CadPlotSettings
{
    public CadPlotArea Area { get; set; } = CadPlotArea.Extents;
    public double OffsetXmm { get; set; }
    public double OffsetYmm { get; set; }
    public bool PlotTransparency { get; set; }
    public CadPlotStyle PlotStyle { get; set; } = CadPlotStyle.Color;
    public CadPoint WindowMin { get; set; }
    public CadPoint WindowMax { get; set; }
    public bool PlotUpsideDown { get; set; }

    // The effective render size includes the selected paper orientation.
    public double EffectivePaperWidthMm => Landscape
        ? Math.Max(PaperWidthMm, PaperHeightMm) : Math.Min(PaperWidthMm, PaperHeightMm);
    /// <summary>
    /// With landscape set, ISO A4 at 210 × 297 mm renders 297 wide and 210 high; portrait gives 210
    /// × 297 whatever order the two sizes are stored in.
    /// </summary>
    public double EffectivePaperHeightMm => Landscape
        ? Math.Min(PaperWidthMm, PaperHeightMm) : Math.Max(PaperWidthMm, PaperHeightMm);
    public CadPoint SheetOrigin { get; set; }
    /// <summary>
    /// A member-by-member copy, so changes to the clone's properties do not touch the original.
    /// </summary>
    public CadPlotSettings Clone() => (CadPlotSettings)MemberwiseClone();

    /// <summary>
    /// Every failure except a bad window reports the same generic reason, which is set before the
    /// first check.
    /// </summary>
    public bool TryValidate(out string reason)
    {
        reason = "Invalid plot settings.";
        // The plot style table name may be empty but not null.
        if (string.IsNullOrWhiteSpace(PrinterName) || PrinterName.Length > 256 ||
            string.IsNullOrWhiteSpace(PaperName) || PaperName.Length > 256 ||
            PlotStyleTableName is null || PlotStyleTableName.Length > 256)
            return false;
        if (!Finite(PaperWidthMm) || !Finite(PaperHeightMm) || PaperWidthMm < 10 ||
            PaperHeightMm < 10 || PaperWidthMm > 3000 || PaperHeightMm > 3000)
            return false;
        // Twice the margin must be less than the shorter paper side; for 210 × 297 mm the margin
        // must stay under 105 mm.
        if (!Finite(MarginMm) || MarginMm < 0 ||
            MarginMm * 2 >= Math.Min(PaperWidthMm, PaperHeightMm))
            return false;
        // The ratio is tested separately because a finite numerator and denominator can still
        // overflow when divided, as with 1e308 / 1e-308.
        if (!Finite(ScaleNumerator) || !Finite(ScaleDenominator) || ScaleNumerator <= 0 ||
            ScaleDenominator <= 0 || !Finite(ScaleNumerator / ScaleDenominator) ||
            ScaleNumerator / ScaleDenominator <= 0)
            return false;
        if (!Finite(OffsetXmm) || !Finite(OffsetYmm) || Math.Abs(OffsetXmm) > 1e9 ||
            Math.Abs(OffsetYmm) > 1e9)
            return false;
        if (!Enum.IsDefined(Area) || !Enum.IsDefined(PlotStyle) || Copies is < 1 or > 999)
            return false;
        // The window corners must be finite even when the plot area is not a window.
        if (!Finite(WindowMin.X) || !Finite(WindowMin.Y) || !Finite(WindowMax.X) || !Finite(WindowMax.Y))
            return false;
        if (Area == CadPlotArea.Window && (WindowMax.X <= WindowMin.X || WindowMax.Y <= WindowMin.Y ||
            !Finite(WindowMax.X - WindowMin.X) || !Finite(WindowMax.Y - WindowMin.Y)))
        {
            reason = "The plot window must have a positive width and height.";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Doubles compare exactly, so a NaN field never matches; SheetOrigin is not compared.
    /// </summary>
    public bool EquivalentTo(CadPlotSettings other) =>
        PrinterName == other.PrinterName && PaperName == other.PaperName &&
        PaperWidthMm == other.PaperWidthMm && PaperHeightMm == other.PaperHeightMm &&
        Landscape == other.Landscape && Area == other.Area && FitToPaper == other.FitToPaper &&
        ScaleNumerator == other.ScaleNumerator && ScaleDenominator == other.ScaleDenominator &&
        OffsetXmm == other.OffsetXmm && OffsetYmm == other.OffsetYmm &&
        CenterPlot == other.CenterPlot && PlotLineweights == other.PlotLineweights &&
        PlotTransparency == other.PlotTransparency && PlotStyle == other.PlotStyle &&
        PlotStyleTableName == other.PlotStyleTableName && PlotUpsideDown == other.PlotUpsideDown &&
        MarginMm == other.MarginMm && WindowMin == other.WindowMin && WindowMax == other.WindowMax &&
        Copies == other.Copies;

    private static bool Finite(double value) => double.IsFinite(value);
    public string PrinterName { get; set; } = "VectorCAD PDF";
    public string PaperName { get; set; } = "ISO A4";
    public double PaperWidthMm { get; set; } = 210;
    public double PaperHeightMm { get; set; } = 297;
    public bool Landscape { get; set; } = true;
    public bool FitToPaper { get; set; } = true;
    public double ScaleNumerator { get; set; } = 1;
    public double ScaleDenominator { get; set; } = 1;
    public bool CenterPlot { get; set; } = true;
    public bool PlotLineweights { get; set; } = true;
    public string PlotStyleTableName { get; set; } = "";
    public double MarginMm { get; set; } = 10;
    public int Copies { get; set; } = 1;
}

public sealed class CadNamedPageSetup
{
    public string Name { get; set; } = "";
    public CadPlotSettings Settings { get; set; } = new();
    /// <summary>
    /// The settings are cloned, so editing a copied setup leaves the source setup unchanged.
    /// </summary>
    public CadNamedPageSetup Clone() => new() { Name = Name, Settings = Settings.Clone() };
}

/// <summary>
/// An immutable mapping: paper = world × Scale + offset, with an optional 180° turn about the sheet
/// centre.
/// </summary>
public sealed class CadPlotMapping
{
    public double Scale { get; }
    public double OffsetXmm { get; }
    public double OffsetYmm { get; }
    public double PaperWidthMm { get; }
    public double PaperHeightMm { get; }
    public CadBounds ClipBounds { get; }
    public bool UpsideDown { get; }

    private CadPlotMapping(double scale, double x, double y, CadPlotSettings settings)
    {
        Scale = scale; OffsetXmm = x; OffsetYmm = y;
        PaperWidthMm = settings.EffectivePaperWidthMm;
        PaperHeightMm = settings.EffectivePaperHeightMm;
        // The clip rectangle is the sheet inset by the margin on all sides; A4 landscape with 10
        // mm gives (10, 10) to (287, 200).
        ClipBounds = new CadBounds(settings.MarginMm, settings.MarginMm,
            PaperWidthMm - settings.MarginMm, PaperHeightMm - settings.MarginMm);
        UpsideDown = settings.PlotUpsideDown;
    }

    public MitaNia.Core.CadPoint ToPaper(MitaNia.Core.CadPoint world)
    {
        // Z is dropped, and upside-down mirrors both axes across the paper size.
        var point = new MitaNia.Core.CadPoint(
            world.X * Scale + OffsetXmm, world.Y * Scale + OffsetYmm, 0);
        return UpsideDown ? new MitaNia.Core.CadPoint(PaperWidthMm - point.X,
            PaperHeightMm - point.Y, 0) : point;
    }

    public MitaNia.Core.CadPoint ToWorld(MitaNia.Core.CadPoint paper)
    {
        // The flip is undone before the offset and scale, the reverse of the order used in
        // ToPaper; Scale is positive for any mapping built by TryCalculate.
        if (UpsideDown)
            paper = new MitaNia.Core.CadPoint(PaperWidthMm - paper.X,
                PaperHeightMm - paper.Y, 0);
        return new MitaNia.Core.CadPoint((paper.X - OffsetXmm) / Scale,
            (paper.Y - OffsetYmm) / Scale, 0);
    }

    public static CadPlotMapping Calculate(CadPlotSettings settings, CadBounds sourceBounds)
    {
        if (!TryCalculate(settings, sourceBounds, out var mapping, out var reason))
            throw new ArgumentException(reason, nameof(settings));
        return mapping!;
    }

    public static bool TryCalculate(CadPlotSettings settings, CadBounds sourceBounds,
        out CadPlotMapping? mapping, out string reason)
    {
        mapping = null;
        if (settings is null)
        {
            reason = "The plot settings are missing.";
            return false;
        }
        if (!settings.TryValidate(out reason))
            return false;
        var paperW = settings.EffectivePaperWidthMm;
        var paperH = settings.EffectivePaperHeightMm;
        // Layout plots use scale 1 and the user offsets only, ignoring the source bounds and the
        // margin.
        if (settings.Area == CadPlotArea.Layout)
        {
            mapping = new CadPlotMapping(1, settings.OffsetXmm, settings.OffsetYmm, settings);
            return true;
        }
        if (settings.Area == CadPlotArea.Window)
            sourceBounds = new CadBounds(settings.WindowMin.X, settings.WindowMin.Y,
                settings.WindowMax.X, settings.WindowMax.Y);
        // Empty extents become a zero-size box at the origin, so an empty drawing still gets a
        // mapping.
        if (sourceBounds.IsEmpty)
            sourceBounds = new CadBounds(0, 0, 0, 0);
        if (!double.IsFinite(sourceBounds.MinX) || !double.IsFinite(sourceBounds.MinY) ||
            !double.IsFinite(sourceBounds.MaxX) || !double.IsFinite(sourceBounds.MaxY) ||
            !double.IsFinite(sourceBounds.Width) || !double.IsFinite(sourceBounds.Height))
        {
            reason = "The geometry extents are not finite.";
            return false;
        }
        var width = paperW - 2d * settings.MarginMm;
        var height = paperH - 2d * settings.MarginMm;
        var scale = settings.ScaleNumerator / settings.ScaleDenominator;
        if (settings.FitToPaper)
        {
            // An axis with zero extent yields infinity, so the other axis decides. If both are
            // zero, the scale falls back to 1. Printable 277 × 190 against 1000 × 500 gives
            // min(0.277, 0.38) = 0.277.
            var xScale = sourceBounds.Width > 0 ? width / sourceBounds.Width : double.PositiveInfinity;
            var yScale = sourceBounds.Height > 0 ? height / sourceBounds.Height : double.PositiveInfinity;
            scale = Math.Min(xScale, yScale);
            if (sourceBounds.Width == 0 && sourceBounds.Height == 0) scale = 1;
        }
        // The origin is chosen so that the source minimum lands on the margin plus the user
        // offset.
        var x = settings.MarginMm + settings.OffsetXmm - sourceBounds.MinX * scale;
        var y = settings.MarginMm + settings.OffsetYmm - sourceBounds.MinY * scale;
        if (settings.CenterPlot)
        {
            // Leftover space is split equally; in the example above, 190 − 500 × 0.277 = 51.5, so
            // y moves up by 25.75.
            x += (width - sourceBounds.Width * scale) / 2d;
            y += (height - sourceBounds.Height * scale) / 2d;
        }
        // The final check also covers the far corner, catching overflow that the origin alone
        // would not show.
        if (!double.IsFinite(scale) || scale <= 0 || !double.IsFinite(x) || !double.IsFinite(y) ||
            !double.IsFinite(sourceBounds.MaxX * scale + x) ||
            !double.IsFinite(sourceBounds.MaxY * scale + y))
        {
            reason = "The plot scale or origin exceeds the numeric limits.";
            return false;
        }
        mapping = new CadPlotMapping(scale, x, y, settings);
        reason = "";
        return true;
    }
}

public sealed class CadPlotStyleEntry
{
    public string Name { get; set; } = "";
    public string LocalizedName { get; set; } = "";
    public string Description { get; set; } = "";
    public int RawColor { get; set; } = -1;

    public int? Color
    {
        get
        {
            // RawColor of -1 and raw 0xC3FFFFFF both mean no colour.
            var raw = (uint)RawColor;
            if (RawColor == -1 || raw == 0xC3FFFFFF)
                return null;
            // When the high byte is 0xC3 and the low byte is 1–255, the low byte is passed to
            // CadColors.IndexRgb; any other value yields its low 24 bits.
            if (raw >> 24 == 0xC3 && raw is >= 0xC3000001 and <= 0xC30000FF)
                return CadColors.IndexRgb((int)raw & 0xFF);
            return RawColor & 0xFFFFFF;
        }
        // Setting a value stores its low 24 bits under high byte 0xFF, and null stores -1.
        set => RawColor = value is { } rgb ? unchecked((int)0xFF000000 | (rgb & 0xFFFFFF)) : -1;
    }

    public int? RawModeColor { get; set; }
    public int ColorPolicy { get; set; } = 1;
    /// <summary>
    /// Only bit 0x02 of ColorPolicy is read, so the default policy of 1 is not grayscale.
    /// </summary>
    public bool Grayscale => (ColorPolicy & 0x02) != 0;
    public int Screen { get; set; } = 100;
    public double LinePatternSize { get; set; } = .5;
    public int Linetype { get; set; } = 31;
    public bool AdaptiveLinetype { get; set; } = true;
    public int PhysicalPen { get; set; }
    public int VirtualPen { get; set; }
    public int FillStyle { get; set; } = 73;
    public int Lineweight { get; set; }
    public int EndStyle { get; set; } = 4;
    public int JoinStyle { get; set; } = 5;
    public CadPlotStyleEntry Clone() => (CadPlotStyleEntry)MemberwiseClone();
}
