/*
 * Converts entity lists to clipboard text and back. Encode writes Prefix followed by the entities'
 * JSON. Decode accepts only text with that prefix, at most 16,000,000 characters, holding a
 * non-empty list of non-null entities that pass CadValidation. The two share _last, so decoding
 * the exact text last encoded with a base point gives back that point.
 */
using System.Text.Json;

namespace MitaNia.Core;

public sealed record CadAttachInfo56(
	double Width,
	double Height,
	IReadOnlyList<string> Pages,
	string Details);

public static class CadClipboard
{
	public const string Prefix = "VectorCAD.Geometry37\n";
	/// <summary>
	/// Every Encode call overwrites this, and it is set to null when no base point is given.
	/// </summary>
	static (string Text, CadPoint Base)? _last;

	public static string Encode(IReadOnlyList<CadEntity> entities, CadPoint? basePoint = null)
	{
		string text = Prefix + JsonSerializer.Serialize(entities);
		_last = basePoint.HasValue ? (text, basePoint.Value) : null;
		return text;
	}

	public static (List<CadEntity> Entities, CadPoint Base)? Decode(string? text)
	{
		if (text == null || !text.StartsWith(Prefix, StringComparison.Ordinal) || text.Length > 16_000_000)
			return null;
		try
		{
			List<CadEntity>? entities = JsonSerializer.Deserialize<List<CadEntity>>(text[Prefix.Length..]);
			if (entities == null || entities.Count == 0 || entities.Any(e => e == null))
				return null;
			if (!CadValidation.TryValidateEntities(entities, out _))
				return null;
			CadBounds bounds = Geometry.Bounds(entities);
			// For any other text, the base is the lower-left corner of the entities' bounds, with
			// Z set to zero.
			CadPoint copied = _last is { } last && last.Text == text ? last.Base
				: new CadPoint(bounds.MinX, bounds.MinY, 0);
			return (entities, copied);
		}
		catch (JsonException)
		{
			return null;
		}
	}
}
