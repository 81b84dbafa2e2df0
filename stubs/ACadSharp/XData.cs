// Replaces the outside DWG/DXF library (ACadSharp), which no registry here serves.
// Written from MitaNia.IO's calls alone: extended data (XDATA) by application.
using System.Collections;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp
{
    /// <summary>The group codes of extended data records.</summary>
    public enum DxfCode
    {
        ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataControlString = 1002, ExtendedDataLayerName = 1003,
        ExtendedDataBinaryChunk = 1004, ExtendedDataHandle = 1005, ExtendedDataXCoordinate = 1010, ExtendedDataWorldXCoordinate = 1011,
        ExtendedDataWorldXDisp = 1012, ExtendedDataWorldXDir = 1013, ExtendedDataReal = 1040, ExtendedDataDist = 1041,
        ExtendedDataScale = 1042, ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071,
    }
}

namespace ACadSharp.XData
{
    public abstract class ExtendedDataRecord
    {
        protected ExtendedDataRecord(DxfCode code, object? value) { Code = code; RawValue = value; }
        public DxfCode Code { get; }
        public object? RawValue { get; protected set; }
    }

    public abstract class ExtendedDataRecord<T> : ExtendedDataRecord
    {
        protected ExtendedDataRecord(DxfCode code, T value) : base(code, value) { }
        public T Value { get => (T)RawValue!; set => RawValue = value; }
    }

    public sealed class ExtendedDataString(string value) : ExtendedDataRecord<string>(DxfCode.ExtendedDataAsciiString, value);
    public sealed class ExtendedDataLayer(ulong handle) : ExtendedDataRecord<ulong>(DxfCode.ExtendedDataLayerName, handle);
    public sealed class ExtendedDataBinaryChunk(byte[] value) : ExtendedDataRecord<byte[]>(DxfCode.ExtendedDataBinaryChunk, value);
    public sealed class ExtendedDataHandle(ulong value) : ExtendedDataRecord<ulong>(DxfCode.ExtendedDataHandle, value);
    public sealed class ExtendedDataCoordinate(XYZ value) : ExtendedDataRecord<XYZ>(DxfCode.ExtendedDataXCoordinate, value);
    public sealed class ExtendedDataWorldCoordinate(XYZ value) : ExtendedDataRecord<XYZ>(DxfCode.ExtendedDataWorldXCoordinate, value);
    public sealed class ExtendedDataDisplacement(XYZ value) : ExtendedDataRecord<XYZ>(DxfCode.ExtendedDataWorldXDisp, value);
    public sealed class ExtendedDataDirection(XYZ value) : ExtendedDataRecord<XYZ>(DxfCode.ExtendedDataWorldXDir, value);
    public sealed class ExtendedDataReal(double value) : ExtendedDataRecord<double>(DxfCode.ExtendedDataReal, value);
    public sealed class ExtendedDataDistance(double value) : ExtendedDataRecord<double>(DxfCode.ExtendedDataDist, value);
    public sealed class ExtendedDataScale(double value) : ExtendedDataRecord<double>(DxfCode.ExtendedDataScale, value);
    public sealed class ExtendedDataInteger16(short value) : ExtendedDataRecord<short>(DxfCode.ExtendedDataInteger16, value);
    public sealed class ExtendedDataInteger32(int value) : ExtendedDataRecord<int>(DxfCode.ExtendedDataInteger32, value);

    /// <summary>The "{" and "}" records that nest lists in extended data.</summary>
    public sealed class ExtendedDataControlString : ExtendedDataRecord<string>
    {
        private ExtendedDataControlString(bool closing) : base(DxfCode.ExtendedDataControlString, closing ? "}" : "{") => IsClosing = closing;
        public static ExtendedDataControlString Open => new(false);
        public static ExtendedDataControlString Close => new(true);
        public bool IsClosing { get; }
    }

    /// <summary>The records one application attached to an object.</summary>
    public class ExtendedData
    {
        public ExtendedData() { }
        public ExtendedData(IEnumerable<ExtendedDataRecord> records) => Records.AddRange(records);
        public List<ExtendedDataRecord> Records { get; } = [];
    }

    /// <summary>The extended data of an object, by application.</summary>
    public class ExtendedDataDictionary : IEnumerable<KeyValuePair<AppId, ExtendedData>>
    {
        private readonly List<KeyValuePair<AppId, ExtendedData>> data = [];
        internal CadObject Owner { get; }
        internal ExtendedDataDictionary(CadObject owner) => Owner = owner;
        internal IEnumerable<(AppId App, ExtendedData Data)> Entries => data.Select(p => (p.Key, p.Value));
        public int Count => data.Count;
        public void Add(AppId app) => Add(app, new ExtendedData());
        public void Add(AppId app, IEnumerable<ExtendedDataRecord> records) => Add(app, new ExtendedData(records));
        /// <summary>Adds under the application of that name: the document's entry, or a new one.</summary>
        public void Add(string appName, ExtendedData extendedData) =>
            Add(Owner.Document is { } document && document.AppIds.TryGetValue(appName, out var app) ? app : new AppId(appName), extendedData);
        public void Add(AppId app, ExtendedData extendedData)
        {
            ArgumentNullException.ThrowIfNull(app);
            if (ContainsKeyName(app.Name)) throw new ArgumentException($"Extended data of {app.Name} is already there.");
            data.Add(new(app, extendedData));
            Owner.Document?.BindAppId(this, app);
        }
        internal void Replace(AppId old, AppId app)
        {
            int i = data.FindIndex(p => ReferenceEquals(p.Key, old));
            if (i >= 0) data[i] = new(app, data[i].Value);
        }
        public bool ContainsKeyName(string name) => data.Any(p => p.Key.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        public ExtendedData Get(string name) => TryGet(name, out var value) ? value! : throw new KeyNotFoundException(name);
        public bool TryGet(string name, out ExtendedData? value)
        {
            value = data.FirstOrDefault(p => p.Key.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
            return value is not null;
        }
        public bool Remove(string name) => data.RemoveAll(p => p.Key.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) > 0;
        public void Clear() => data.Clear();
        public IEnumerator<KeyValuePair<AppId, ExtendedData>> GetEnumerator() => data.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
