/*
 * Value records for command input context and for array, layer-translation and block-definition
 * requests. The only logic is PolarLayout, which turns the polar settings into an item count and a
 * signed step angle.
 */
namespace MitaNia.Core;

public readonly record struct CadCommandInputContext(CadCommandInputs AllowedInputs, CadPoint RelativePointReference, bool IsFirstPoint, bool AllowDynamicPointInput)
{
    /// The editor's form: without a reference the input counts as a first point; alwaysFirst is whether dynamic point input is offered.
    public CadCommandInputContext(CadCommandInputs allowedInputs, CadPoint? relativePointReference = null, bool isFirstPoint = true, bool alwaysFirst = true)
        : this(allowedInputs, relativePointReference ?? default, isFirstPoint, alwaysFirst) { }
}
public sealed record CadClassicArray56(bool Polar, int Rows = 1, int Columns = 1, double RowOffset = 0, double ColumnOffset = 0, double Angle = 0, CadPoint Center = default, CadPolarMethod56 Method = CadPolarMethod56.ItemsAndFill, int Items = 4, double FillAngle = Math.PI * 2, double AngleBetween = Math.PI / 2, bool Rotate = true, CadPoint? BasePoint = null)
{
    /// <summary>
    /// A full-circle fill spreads items with no duplicate at the seam, so ItemsAndFill with 4 items
    /// over 2π gives a π/2 step, while over π it gives π/3 because both ends hold an item.
    /// FillAndBetween over π at π/2 gives floor(2)+1=3 items, and over 2π gives 4. A zero step
    /// gives one item, and the step takes the fill's sign.
    /// </summary>
    public (int Items, double AngleBetween) PolarLayout()
    {
        return Method switch
        {
            CadPolarMethod56.ItemsAndBetween => (Math.Max(1, Items), AngleBetween),
            CadPolarMethod56.FillAndBetween => (Math.Max(1, Math.Abs(AngleBetween) < 1e-12 ? 1 : (int)Math.Floor(Math.Abs(FillAngle / AngleBetween) + 1e-9) + (Math.Abs(Math.Abs(FillAngle) - Math.PI * 2) < 1e-9 ? 0 : 1)), Math.Sign(FillAngle) * Math.Abs(AngleBetween)),
            _ => Items <= 1 ? (1, 0) : Math.Abs(FillAngle) >= Math.PI * 2 - 1e-9 ? (Items, FillAngle / Items) : (Items, FillAngle / (Items - 1)),
        };
    }
}
public sealed record CadLayerTranslation56(string From, CadLayer To);
public sealed record CadBlockDefinitionRequest(string Name, CadPoint BasePoint, IReadOnlyList<Guid> Objects, int Mode, string Description = "", bool Annotative = false, bool ScaleUniformly = false, bool AllowExploding = true, int Units = 0, string? Hyperlink = null);
