/*
 * Holds the state for one conversion into an ACadSharp document, plus a partial record of plot
 * values. Converted entities are keyed by model Guid, and dimension styles are reused per double
 * key. Entities queued in Pending get their properties and reach the target only when Flush runs.
 * Layer lookups go through a caller-supplied cache, so each name resolves to one Layer object.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using MitaNia.Core;

namespace MitaNia.IO;

public static partial class CadFileService
{
    private sealed class WriteContext(
        ACadSharp.CadDocument native,
        Dictionary<string, Layer> layers,
        MitaNia.Core.CadDocument? document = null)
    {
        public ACadSharp.CadDocument Native { get; } = native;
        public MitaNia.Core.CadDocument? Document { get; } = document;
        public Dictionary<Guid, Entity> Written { get; } = [];
        public Dictionary<double, DimensionStyle> DimensionStyles { get; } = [];
        public int NativeBlocks { get; set; }
        public List<(CadEntity Model, Entity Native)> Pending { get; } = [];

        public void Flush(Action<Entity> target, Action<WriteContext, Entity, CadEntity> properties)
        {
            foreach (var (model, native) in Pending)
            {
                // Properties are applied before target sees the entity, so the target receives it
                // finished.
                properties(this, native, model);
                target(native);
            }
            // Cleared only after the whole loop. A throwing callback leaves every entry queued,
            // and adding to Pending from a callback would break the enumeration.
            Pending.Clear();
        }
        public Layer Layer(string name)
        {
            if (layers.TryGetValue(name, out var layer))
            {
                return layer;
            }
            // The order is cache, then native table, then a new layer. For example, a second
            // Layer("Walls") call returns the cached object.
            layer = Native.Layers.TryGetValue(name, out var existing) ? existing : new Layer(name);
            if (!Native.Layers.Contains(layer.Name))
            {
                Native.Layers.Add(layer);
            }
            // Cached under the requested name, not layer.Name.
            return layers[name] = layer;
        }
    }
    private sealed partial record PlotExtras36
    {
        private readonly bool lc = Transparency;
        private readonly CadPlotStyle ld = Style;
        private readonly Guid le = Id;

        public bool Transparency
        {
            get => lc;
            init => lc = value;
        }
        public CadPlotStyle Style
        {
            get => ld;
            init => ld = value;
        }
        public Guid Id
        {
            get => le;
            init => le = value;
        }

        /// <summary>
        /// Outputs in the order Version, Copies, Transparency, Style, Id.
        /// </summary>
        public void Deconstruct(out int Version, out int Copies, out bool Transparency, out CadPlotStyle Style, out Guid Id)
        {
            Version = this.Version;
            Copies = this.Copies;
            Transparency = this.Transparency;
            Style = this.Style;
            Id = this.Id;
        }
    }
}
