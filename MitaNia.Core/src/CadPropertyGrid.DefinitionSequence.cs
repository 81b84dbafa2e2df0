using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MitaNia.Core;

public static partial class CadPropertyGrid
{
    // The setters DefinitionSequence builds once and reuses, declared from that use.
    private sealed partial class SetterCache
    {
        public static Setter? EntityValueSetter49, EntityValueSetter50, EntityValueSetter51, EntityValueSetter52, EntityValueSetter53, EntityValueSetter54, EntityValueSetter55;
    }

    private sealed class DefinitionSequence : IEnumerable<PropertyDefinition>, IEnumerator<PropertyDefinition>
    {
        /// <summary>
        /// Must equal the number of rows in Step (cases 0 to 56). Adding a row without raising this
        /// leaves it out, and lowering it drops the last rows.
        /// </summary>
        private const int StepCount = 57;

        /// <summary>
        /// -2 after Dispose, -1 while a step runs or after the end, 0 to 56 for the next row to
        /// produce.
        /// </summary>
        private int state;

        private PropertyDefinition? current;

        private int threadId;

        private Func<CadEntity, bool> entityPredicate;

        /// <summary>
        /// Copied into entityPredicate when GetEnumerator is called, so assigning it later does not
        /// affect an enumeration already handed out.
        /// </summary>
        public Func<CadEntity, bool> Predicate;

        private DefinitionFactory? definitionFactory;

        public DefinitionSequence(int initialState)
        {
            state = initialState;
            threadId = Environment.CurrentManagedThreadId;
        }

        void IDisposable.Dispose()
        {
            definitionFactory = null;
            // With state at -2, a later GetEnumerator on the creating thread hands out this same
            // instance again.
            state = -2;
        }

        bool IEnumerator.MoveNext()
        {
            // Any state outside 0 to StepCount, including -1 and -2, ends the sequence without
            // building anything.
            if (state < 0 || state > StepCount)
                return false;

            int step = state;
            // State stays -1 while Step runs. If Step throws, every later MoveNext returns false
            // instead of retrying the row.
            state = -1;
            // Reached once after row 56. State stays -1, so further calls also return false.
            if (step == StepCount)
                return false;

            // Each pass gets a fresh factory on its first row. Every later row in that pass shares
            // it, along with anything set on it, such as displays in row 51.
            if (step == 0)
            {
                definitionFactory = new DefinitionFactory {
                    Enabled = entityPredicate
                };
            }

            current = Step(step);
            // Set only after Step succeeds, so Current always holds the row just built.
            state = step + 1;
            return true;
        }

        private PropertyDefinition Step(int step)
        {
            DefinitionFactory factory = definitionFactory!;
            switch (step)
            {
                case 0: return factory.ArrowDef("Arrow 1", 1);
                case 1: return factory.ArrowDef("Arrow 2", 2);
                case 2: return factory.DistanceDef("Lines & Arrows", "Arrow size", "DIMASZ", true, true);
                case 3: return factory.LineWeightDef("Lines & Arrows", "Dim line lineweight", "DIMLWD");
                case 4: return factory.LineWeightDef("Lines & Arrows", "Ext line lineweight", "DIMLWE");
                case 5: return factory.FlagDef("Lines & Arrows", "Dim line 1", "DIMSD1", true);
                case 6: return factory.FlagDef("Lines & Arrows", "Dim line 2", "DIMSD2", true);
                case 7: return factory.ColorDef("Lines & Arrows", "Dim line color", "DIMCLRD");
                case 8: return factory.LineTypeDef("Lines & Arrows", "Dim line linetype", "DIMLTYPE");
                case 9: return factory.DistanceDef("Lines & Arrows", "Dim line ext", "DIMDLE", false, true);
                case 10: return factory.LineTypeDef("Lines & Arrows", "Ext line 1 linetype", "DIMLTEX1");
                case 11: return factory.LineTypeDef("Lines & Arrows", "Ext line 2 linetype", "DIMLTEX2");
                case 12: return factory.FlagDef("Lines & Arrows", "Ext line 1", "DIMSE1", true);
                case 13: return factory.FlagDef("Lines & Arrows", "Ext line 2", "DIMSE2", true);
                case 14: return factory.FlagDef("Lines & Arrows", "Ext line fixed", "DIMFXLON", false);
                case 15: return factory.DistanceDef("Lines & Arrows", "Ext line fixed length", "DIMFXL", false, true);
                case 16: return factory.ColorDef("Lines & Arrows", "Ext line color", "DIMCLRE");
                case 17: return factory.DistanceDef("Lines & Arrows", "Ext line ext", "DIMEXE", false, true);
                case 18: return factory.DistanceDef("Lines & Arrows", "Ext line offset", "DIMEXO", false, true);
                case 19: return factory.ChoiceDef("Text", "Fill color", "DIMTFILL", ["None", "Background", "Color"], 0);
                case 20: return factory.ChoiceDef("Text", "Fractional type", "DIMFRAC", ["Horizontal", "Diagonal", "Not stacked"], 0);
                case 21: return factory.ColorDef("Text", "Text color", "DIMCLRT");
                case 22: return factory.DistanceDef("Text", "Text height", "DIMTXT", true, true);
                case 23: return factory.DistanceDef("Text", "Text offset", "DIMGAP", false, true);
                case 24: return factory.FlagDef("Text", "Text outside align", "DIMTOH", false);
                case 25:
                    return factory.ChoiceDef("Text", "Text pos hor", "DIMJUST", [
                        "Centered", "At Ext Line 1", "At Ext Line 2",
                        "Over Ext Line 1", "Over Ext Line 2"
                    ], 0);
                case 26:
                    return factory.ChoiceDef("Text", "Text pos vert", "DIMTAD", [
                        "Centered", "Above", "Outside", "JIS", "Below"
                    ], 0);
                case 27:
                    return new PropertyDefinition(
                        "Text",
                        "Text style",
                        factory.Enabled,
                        (c, e) => {
                            // A null or empty DIMTXSTY is shown as "Standard", matching the
                            // fallback in the choice list below.
                            string v = CadPropertyGrid.ResolveDimensionValues(c, e).Text("DIMTXSTY");
                            if (v is not { Length: > 0 })
                                return "Standard";
                            return v;
                        },
                        SetterCache.EntityValueSetter49 ??= new Setter(SetterCache.Instance.SetTextStyle2),
                        CadPropertyEditor.Choice,
                        c => c.Document.TextStyles.Select(s => s.Name).DefaultIfEmpty("Standard").ToList());
                case 28: return factory.FlagDef("Text", "Text inside align", "DIMTIH", false);
                case 29:
                    return factory.ChoiceDef("Text", "Text view direction", "DIMTXTDIRECTION", [
                        "Left-to-Right", "Right-to-Left"
                    ], 0);
                case 30: return factory.FlagDef("Fit", "Dim line forced", "DIMTOFL", false);
                case 31: return factory.FlagDef("Fit", "Dim line inside", "DIMSOXD", false);
                case 32: return factory.DistanceDef("Fit", "Dim scale overall", "DIMSCALE", true, false);
                case 33:
                    return factory.ChoiceDef("Fit", "Fit", "DIMATFIT", [
                        "Text and arrows", "Arrows", "Text", "Best fit"
                    ], 0);
                case 34: return factory.FlagDef("Fit", "Text inside", "DIMTIX", false);
                case 35:
                    return factory.ChoiceDef("Fit", "Text movement", "DIMTMOVE", [
                        "Keep dim line with text", "Move text, add leader", "Move text, no leader"
                    ], 0);
                case 36:
                    return new PropertyDefinition(
                        "Primary Units",
                        "Decimal separator",
                        factory.Enabled,
                        (c, e) => {
                            string v = CadPropertyGrid.ResolveDimensionValues(c, e).Text("DIMDSEP");
                            // A null or empty DIMDSEP is shown as ".". The choices also include a
                            // space as a separator.
                            if (v is not { Length: > 0 })
                                return ".";
                            return v;
                        },
                        SetterCache.EntityValueSetter50 ??= new Setter(SetterCache.Instance.SetDecimalSeparator),
                        CadPropertyEditor.Choice,
                        _ => [".", ",", " "]);
                case 37:
                    return new PropertyDefinition(
                        "Primary Units",
                        "Dim prefix",
                        factory.Enabled,
                        (c, e) => CadPropertyGrid.SplitAtDelimiter(CadPropertyGrid.ResolveDimensionValues(c, e).Text("DIMPOST")).Item1,
                        SetterCache.EntityValueSetter51 ??= new Setter(SetterCache.Instance.SetDimPostSuffix),
                        CadPropertyEditor.Text,
                        null);
                case 38:
                    return new PropertyDefinition(
                        "Primary Units",
                        "Dim suffix",
                        factory.Enabled,
                        (c, e) => CadPropertyGrid.SplitAtDelimiter(CadPropertyGrid.ResolveDimensionValues(c, e).Text("DIMPOST")).Item2,
                        SetterCache.EntityValueSetter52 ??= new Setter(SetterCache.Instance.SetDimPostPrefix),
                        CadPropertyEditor.Text,
                        null);
                case 39: return factory.DistanceDef("Primary Units", "Dim roundoff", "DIMRND", false, false);
                case 40: return factory.DistanceDef("Primary Units", "Dim scale linear", "DIMLFAC", false, false);
                case 41:
                    return factory.ChoiceDef("Primary Units", "Dim units", "DIMLUNIT", [
                        "Scientific", "Decimal", "Engineering",
                        "Architectural", "Fractional", "Windows Desktop"
                    ], 1);
                case 42:
                    return new PropertyDefinition(
                        "Primary Units",
                        "Suppress leading zeros",
                        factory.Enabled,
                        (c, e) => CadPropertyGrid.YN((CadPropertyGrid.ResolveDimensionValues(c, e).Int("DIMZIN") & 4) != 0),
                        SetterCache.EntityValueSetter53 ??= new Setter(SetterCache.Instance.SetSuppressLeadingZeros),
                        CadPropertyEditor.Choice,
                        _ => ["Yes", "No"]);
                case 43:
                    return new PropertyDefinition(
                        "Primary Units",
                        "Suppress trailing zeros",
                        factory.Enabled,
                        (c, e) => CadPropertyGrid.YN((CadPropertyGrid.ResolveDimensionValues(c, e).Int("DIMZIN") & 8) != 0),
                        SetterCache.EntityValueSetter54 ??= new Setter(SetterCache.Instance.SetSuppressTrailingZeros),
                        CadPropertyEditor.Choice,
                        _ => ["Yes", "No"]);
                case 44:
                    // Range(0, 9) gives nine entries, one for each precision from 0 to 8. The same
                    // list is built for DIMALTD and DIMTDEC.
                    return factory.ChoiceDef("Primary Units", "Precision", "DIMDEC", [.. Enumerable.Range(0, 9).Select(CadPropertyGrid.Precision56)], 0);
                case 45: return factory.FlagDef("Alternate Units", "Alt enabled", "DIMALT", false);
                case 46:
                    return factory.ChoiceDef("Alternate Units", "Alt format", "DIMALTU", [
                        "Scientific", "Decimal", "Engineering",
                        "Architectural", "Fractional", "Windows Desktop"
                    ], 1);
                case 47:
                    return factory.ChoiceDef("Alternate Units", "Alt precision", "DIMALTD", [.. Enumerable.Range(0, 9).Select(CadPropertyGrid.Precision56)], 0);
                case 48: return factory.DistanceDef("Alternate Units", "Alt round", "DIMALTRND", false, false);
                case 49: return factory.DistanceDef("Alternate Units", "Alt scale factor", "DIMALTF", true, false);
                case 50:
                    return new PropertyDefinition(
                        "Alternate Units",
                        "Alt suffix",
                        factory.Enabled,
                        (c, e) => CadPropertyGrid.ResolveDimensionValues(c, e).Text("DIMAPOST"),
                        SetterCache.EntityValueSetter55 ??= new Setter(SetterCache.Instance.SetArrowPostfix),
                        CadPropertyEditor.Text,
                        null);
                case 51:
                    // Set on the shared factory before the row that refers to
                    // factory.ApplyToleranceMode and factory.ToleranceModes is built.
                    factory.displays = ["None", "Symmetrical", "Deviation", "Limits"];
                    return new PropertyDefinition(
                        "Tolerances",
                        "Tolerance display",
                        factory.Enabled,
                        (c, e) => {
                            CadDimValues v = CadPropertyGrid.ResolveDimensionValues(c, e);
                            // DIMLIM is checked first, so "Limits" is shown even when DIMTOL is
                            // also on.
                            if (v.Flag("DIMLIM"))
                                return "Limits";
                            if (!v.Flag("DIMTOL"))
                                return "None";
                            // Upper and lower values that differ by less than 1e-12 count as
                            // equal. DIMTP 0.1 and DIMTM 0.1 give "Symmetrical", while 0.1 and
                            // 0.05 give "Deviation".
                            return Math.Abs(v.Real("DIMTP") - v.Real("DIMTM")) < 1e-12
                                ? "Symmetrical"
                                : "Deviation";
                        },
                        factory.ApplyToleranceMode,
                        CadPropertyEditor.Choice,
                        factory.ToleranceModes);
                case 52: return factory.DistanceDef("Tolerances", "Tolerance limit upper", "DIMTP", false, true);
                case 53: return factory.DistanceDef("Tolerances", "Tolerance limit lower", "DIMTM", false, true);
                case 54:
                    return factory.ChoiceDef("Tolerances", "Tolerance pos vert", "DIMTOLJ", [
                        "Bottom", "Middle", "Top"
                    ], 0);
                case 55:
                    return factory.ChoiceDef("Tolerances", "Tolerance precision", "DIMTDEC", [.. Enumerable.Range(0, 9).Select(CadPropertyGrid.Precision56)], 0);
                case 56: return factory.DistanceDef("Tolerances", "Tolerance text height", "DIMTFAC", true, false);
                // Unreachable from MoveNext, which only passes steps below StepCount.
                default: throw new ArgumentOutOfRangeException(nameof(step));
            }
        }

        /// <summary>
        /// Null before the first MoveNext.
        /// </summary>
        PropertyDefinition IEnumerator<PropertyDefinition>.Current => current!;

        void IEnumerator.Reset()
        {
            // A finished or disposed sequence cannot be rewound. Call GetEnumerator again for a
            // new pass.
            throw new NotSupportedException();
        }

        object IEnumerator.Current => current!;

        IEnumerator<PropertyDefinition> IEnumerable<PropertyDefinition>.GetEnumerator()
        {
            DefinitionSequence enumerator;
            // Reuses this instance only when it is at -2 and on the thread that created it. Any
            // other caller gets a new instance starting at row 0, so enumerations never share
            // state.
            if (state == -2 && threadId == Environment.CurrentManagedThreadId)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new DefinitionSequence(0);
            }

            enumerator.entityPredicate = Predicate;
            return enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<PropertyDefinition>)this).GetEnumerator();
        }
    }

    // Left out of the build: only half of a decompiled iterator (fields, ctor, Dispose); its MoveNext,
    // Current, Reset, GetEnumerator and ResetAndDispose* helpers exist nowhere, and nothing uses it.
#if false
    private sealed partial class DefEnumerator : IEnumerable<PropertyDefinition>, IEnumerator<PropertyDefinition>
    {
        private int state;

        private PropertyDefinition? current;

        private int threadId;

        private ChoiceSource? batchState;

        private ValueTuple<string, string, double>[]? valueRows;

        private int index2;

        private string[]? displayOptions;

        private IEnumerator<PropertyDefinition>? innerEnumerator;

        private ValueTuple<int, string>[]? precisionOptions;

        public DefEnumerator(int initialState)
        {
            state = initialState;
            threadId = Environment.CurrentManagedThreadId;
        }

        void IDisposable.Dispose()
        {
            // Each pair of states, one negative and one positive, leads to the same cleanup
            // routine. Unlisted states need no cleanup.
            switch (state)
            {
                case -3:
                case 15:
                    ResetAndDisposeFirst();
                    break;
                case -4:
                case 16:
                    ResetAndDisposeSecond();
                    break;
                case -5:
                case 18:
                    ResetAndDisposeThird();
                    break;
                case -6:
                case 19:
                    ResetAndDisposeFourth();
                    break;
                case -7:
                case 28:
                    ResetAndDisposeFifth();
                    break;
                case -8:
                case 29:
                    ResetAndDisposeSixth();
                    break;
            }

            // Runs whatever the state was: the cached arrays and the inner enumerator are dropped,
            // and state becomes -2.
            batchState = null;
            valueRows = null;
            displayOptions = null;
            innerEnumerator = null;
            precisionOptions = null;
            state = -2;
        }
    }
#endif
}
