// Replaces the outside DWG/DXF library (ACadSharp), which no registry here serves.
// Written from MitaNia.IO's calls alone: the header variables IO reads and writes, and the units enums.
using ACadSharp.Tables;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.Types.Units
{
    public enum AngularDirection : short { CounterClockWise = 0, ClockWise = 1 }
    public enum AngularUnitFormat : short { DecimalDegrees, DegreesMinutesSeconds, Gradians, Radians, SurveyorsUnits }
    public enum LinearUnitFormat : short { None = 0, Scientific = 1, Decimal = 2, Engineering = 3, Architectural = 4, Fractional = 5, WindowsDesktop = 6 }
    public enum UnitsType : short
    {
        Unitless, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers, Microinches, Mils, Yards, Angstroms, Nanometers,
        Microns, Decimeters, Decameters, Hectometers, Gigameters, AstronomicalUnits, LightYears, Parsecs, USSurveyFeet, USSurveyInch,
        USSurveyYard, USSurveyMile,
    }
}

namespace ACadSharp.Header
{
    public enum DrawingMeasurement : short { English = 0, Metric = 1 }

    /// <summary>The header variables of a drawing.</summary>
    public class CadHeader
    {
        internal CadDocument? Document;
        public ACadVersion Version { get; set; } = ACadVersion.AC1032;
        public AngularDirection AngularDirection { get; set; }
        public AngularUnitFormat AngularUnit { get; set; }
        public bool CameraDisplayObjects { get; set; }
        public bool FillMode { get; set; } = true;
        public bool LimitCheckingEnabled { get; set; }
        public bool MirrorText { get; set; }
        public bool PolylineLinetypePatternGenerated { get; set; }
        public bool QuickTextEnabled { get; set; }
        public bool RegenerationEnabled { get; set; } = true;
        public bool ShowLineWeight { get; set; }
        public DimensionStyle? CurrentDimensionStyle =>
            Document is not null && Document.DimensionStyles.TryGetValue(CurrentDimensionStyleName, out var style) ? style : null;
        public double AngleBase { get; set; }
        public double AngleZero { get => AngleBase; set => AngleBase = value; }
        public double ChamferDist1 { get; set; }
        public double ChamferDist2 { get; set; }
        public double CurrentEntityLinetypeScale { get; set; } = 1;
        public double DefaultPolylineWidth { get; set; }
        public double FilletRadius { get; set; }
        public double Latitude { get; set; } = 37.795;
        public double Longitude { get; set; } = -122.394;
        public double NorthDirection { get; set; }
        public double LinetypeScale { get; set; } = 1;
        public double PointDisplaySize { get; set; }
        public double SketchIncrement { get; set; } = 0.1;
        public double TextHeight { get; set; } = 0.2;
        public double TextHeightDefault => TextHeight;
        public double Thickness { get; set; }
        public DrawingMeasurement DrwgMeasurement { get; set; } = DrawingMeasurement.Metric;
        public int SurfaceResolutionM { get; set; } = 6;
        public int SurfaceResolutionN { get; set; } = 6;
        public LinearUnitFormat LinearUnitFormat { get; set; } = LinearUnitFormat.Decimal;
        public short I1 { get; set; }
        public short I2 { get; set; }
        public short I3 { get; set; }
        public short I4 { get; set; }
        public short I5 { get; set; }
        public short PlotStyleMode { get; set; } = 1;
        public short PointDisplayMode { get; set; }
        public string CurrentDimensionStyleName { get; set; } = DimensionStyle.DefaultName;
        public string CurrentLayerName { get; set; } = Layer.DefaultName;
        public string CurrentLineTypeName { get; set; } = LineType.ByLayerName;
        public string CurrentMLineStyleName { get; set; } = Objects.MLineStyle.DefaultName;
        public string CurrentTextStyleName { get; set; } = TextStyle.DefaultName;
        public string UcsName { get; set; } = "";
        public UnitsType InsUnits { get; set; } = UnitsType.Millimeters;
        public XY MinimumDrawingBoundaries { get; set; } = XY.Zero;
        public XY MaximumDrawingBoundaries { get; set; } = new(12, 9);
        public XYZ ModelSpaceExtMin { get; set; } = new(1e20, 1e20, 1e20);
        public XYZ ModelSpaceExtMax { get; set; } = new(-1e20, -1e20, -1e20);
        public XYZ ModelSpaceOrigin { get; set; }
        public XYZ ModelSpaceXAxis { get; set; } = XYZ.AxisX;
        public XYZ ModelSpaceYAxis { get; set; } = XYZ.AxisY;
        /// <summary>The insertion base point of the drawing ($INSBASE).</summary>
        public XYZ PsInsertionBasePoint { get; set; }
        internal ulong HandleSeed;
        internal string CodePage = "ANSI_1252";

        /// <summary>The header variables read and written in DXF: name, first group code, get, set.</summary>
        internal static readonly (string Name, int Code, Func<CadHeader, object> Get, Action<CadHeader, object> Set)[] Variables =
        [
            ("$INSBASE", 10, h => h.PsInsertionBasePoint, (h, v) => h.PsInsertionBasePoint = (XYZ)v),
            ("$EXTMIN", 10, h => h.ModelSpaceExtMin, (h, v) => h.ModelSpaceExtMin = (XYZ)v),
            ("$EXTMAX", 10, h => h.ModelSpaceExtMax, (h, v) => h.ModelSpaceExtMax = (XYZ)v),
            ("$LIMMIN", 10, h => h.MinimumDrawingBoundaries, (h, v) => h.MinimumDrawingBoundaries = (XY)v),
            ("$LIMMAX", 10, h => h.MaximumDrawingBoundaries, (h, v) => h.MaximumDrawingBoundaries = (XY)v),
            ("$REGENMODE", 70, h => h.RegenerationEnabled, (h, v) => h.RegenerationEnabled = (bool)v),
            ("$FILLMODE", 70, h => h.FillMode, (h, v) => h.FillMode = (bool)v),
            ("$QTEXTMODE", 70, h => h.QuickTextEnabled, (h, v) => h.QuickTextEnabled = (bool)v),
            ("$MIRRTEXT", 70, h => h.MirrorText, (h, v) => h.MirrorText = (bool)v),
            ("$LTSCALE", 40, h => h.LinetypeScale, (h, v) => h.LinetypeScale = (double)v),
            ("$TEXTSIZE", 40, h => h.TextHeight, (h, v) => h.TextHeight = (double)v),
            ("$TEXTSTYLE", 7, h => h.CurrentTextStyleName, (h, v) => h.CurrentTextStyleName = (string)v),
            ("$CLAYER", 8, h => h.CurrentLayerName, (h, v) => h.CurrentLayerName = (string)v),
            ("$CELTYPE", 6, h => h.CurrentLineTypeName, (h, v) => h.CurrentLineTypeName = (string)v),
            ("$CELTSCALE", 40, h => h.CurrentEntityLinetypeScale, (h, v) => h.CurrentEntityLinetypeScale = (double)v),
            ("$DIMSTYLE", 2, h => h.CurrentDimensionStyleName, (h, v) => h.CurrentDimensionStyleName = (string)v),
            ("$LUNITS", 70, h => (short)h.LinearUnitFormat, (h, v) => h.LinearUnitFormat = (LinearUnitFormat)(short)v),
            ("$AUNITS", 70, h => (short)h.AngularUnit, (h, v) => h.AngularUnit = (AngularUnitFormat)(short)v),
            ("$ANGBASE", 50, h => h.AngleBase, (h, v) => h.AngleBase = (double)v),
            ("$ANGDIR", 70, h => (short)h.AngularDirection, (h, v) => h.AngularDirection = (AngularDirection)(short)v),
            ("$PDMODE", 70, h => h.PointDisplayMode, (h, v) => h.PointDisplayMode = (short)v),
            ("$PDSIZE", 40, h => h.PointDisplaySize, (h, v) => h.PointDisplaySize = (double)v),
            ("$PLINEWID", 40, h => h.DefaultPolylineWidth, (h, v) => h.DefaultPolylineWidth = (double)v),
            ("$SKETCHINC", 40, h => h.SketchIncrement, (h, v) => h.SketchIncrement = (double)v),
            ("$FILLETRAD", 40, h => h.FilletRadius, (h, v) => h.FilletRadius = (double)v),
            ("$THICKNESS", 40, h => h.Thickness, (h, v) => h.Thickness = (double)v),
            ("$LIMCHECK", 70, h => h.LimitCheckingEnabled, (h, v) => h.LimitCheckingEnabled = (bool)v),
            ("$CHAMFERA", 40, h => h.ChamferDist1, (h, v) => h.ChamferDist1 = (double)v),
            ("$CHAMFERB", 40, h => h.ChamferDist2, (h, v) => h.ChamferDist2 = (double)v),
            ("$PLINEGEN", 70, h => h.PolylineLinetypePatternGenerated, (h, v) => h.PolylineLinetypePatternGenerated = (bool)v),
            ("$USERI1", 70, h => h.I1, (h, v) => h.I1 = (short)v),
            ("$USERI2", 70, h => h.I2, (h, v) => h.I2 = (short)v),
            ("$USERI3", 70, h => h.I3, (h, v) => h.I3 = (short)v),
            ("$USERI4", 70, h => h.I4, (h, v) => h.I4 = (short)v),
            ("$USERI5", 70, h => h.I5, (h, v) => h.I5 = (short)v),
            ("$SURFU", 70, h => (short)h.SurfaceResolutionM, (h, v) => h.SurfaceResolutionM = (short)v),
            ("$SURFV", 70, h => (short)h.SurfaceResolutionN, (h, v) => h.SurfaceResolutionN = (short)v),
            ("$UCSNAME", 2, h => h.UcsName, (h, v) => h.UcsName = (string)v),
            ("$UCSORG", 10, h => h.ModelSpaceOrigin, (h, v) => h.ModelSpaceOrigin = (XYZ)v),
            ("$UCSXDIR", 10, h => h.ModelSpaceXAxis, (h, v) => h.ModelSpaceXAxis = (XYZ)v),
            ("$UCSYDIR", 10, h => h.ModelSpaceYAxis, (h, v) => h.ModelSpaceYAxis = (XYZ)v),
            ("$CMLSTYLE", 2, h => h.CurrentMLineStyleName, (h, v) => h.CurrentMLineStyleName = (string)v),
            ("$MEASUREMENT", 70, h => (short)h.DrwgMeasurement, (h, v) => h.DrwgMeasurement = (DrawingMeasurement)(short)v),
            ("$LWDISPLAY", 290, h => h.ShowLineWeight, (h, v) => h.ShowLineWeight = (bool)v),
            ("$INSUNITS", 70, h => (short)h.InsUnits, (h, v) => h.InsUnits = (UnitsType)(short)v),
            ("$PSTYLEMODE", 290, h => h.PlotStyleMode != 0, (h, v) => h.PlotStyleMode = (short)((bool)v ? 1 : 0)),
            ("$CAMERADISPLAY", 290, h => h.CameraDisplayObjects, (h, v) => h.CameraDisplayObjects = (bool)v),
            ("$LATITUDE", 40, h => h.Latitude, (h, v) => h.Latitude = (double)v),
            ("$LONGITUDE", 40, h => h.Longitude, (h, v) => h.Longitude = (double)v),
            ("$NORTHDIRECTION", 40, h => h.NorthDirection, (h, v) => h.NorthDirection = (double)v),
        ];
    }
}

namespace ACadSharp.Classes
{
    [Flags] public enum ProxyFlags : ushort { None = 0, EraseAllowed = 1, TransformAllowed = 2, ColorChangeAllowed = 4, LayerChangeAllowed = 8, LinetypeChangeAllowed = 16, LinetypeScaleChangeAllowed = 32, VisibilityChangeAllowed = 64, CloningAllowed = 128, LineweightChangeAllowed = 256, PlotStyleNameChangeAllowed = 512, AllOperationsExceptCloningAllowed = 1023, AllAllowedBitsSet = 1151, DisablesProxyWarningDialog = 1024, R13FormatProxy = 32768 }

    /// <summary>A class entry of the CLASSES section.</summary>
    public class DxfClass
    {
        public string DxfName { get; set; } = "";
        public string CppClassName { get; set; } = "";
        public string ApplicationName { get; set; } = "ObjectDBX Classes";
        public ProxyFlags ProxyFlags { get; set; }
        public short ClassNumber { get; set; }
        public short ItemClassId { get; set; } = 0x1F3;
        public ACadVersion DwgVersion { get; set; }
        public short MaintenanceVersion { get; set; }
        internal int InstanceCount;
        internal bool WasZombie;
    }

    public class DxfClassCollection : IEnumerable<DxfClass>
    {
        private readonly Dictionary<string, DxfClass> classes = new(StringComparer.OrdinalIgnoreCase);
        public int Count => classes.Count;
        public void AddOrUpdate(DxfClass dxfClass)
        {
            if (classes.TryGetValue(dxfClass.DxfName, out var existing)) { existing.InstanceCount = dxfClass.InstanceCount; return; }
            if (dxfClass.ClassNumber < 500) dxfClass.ClassNumber = (short)(500 + classes.Count);
            classes[dxfClass.DxfName] = dxfClass;
        }
        public bool TryGetByName(string name, out DxfClass? result) => classes.TryGetValue(name, out result);
        public IEnumerator<DxfClass> GetEnumerator() => classes.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
