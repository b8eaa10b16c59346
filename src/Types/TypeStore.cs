/*
 * Reads and writes the type package as camel-case JSON and turns a JSON object into a string-keyed
 * dictionary holding only doubles, strings, booleans and nulls, and back again. Parse yields null,
 * not an empty store, for blank or unreadable text, so callers must check for null.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalvoFen.Types;

/// <summary>
/// Gói loại kiểu-bản-vẽ: mỗi loại một dòng trong Types.
/// Gói lưu dạng JSON {"v":1,"types":[ ... ]}; V giữ ở gói để có thể đổi khuôn về sau.
/// </summary>
public sealed class TypeStore
{
	/// <summary>
	/// Property names are matched case-insensitively, so "Types" and "types" both load; null
	/// properties are left out when writing.
	/// </summary>
	public static readonly JsonSerializerOptions JsonOpts = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	public int V { get; set; } = 1;
	public List<TypeDef> Types { get; set; } = [];

	public string ToJson() => JsonSerializer.Serialize(this, JsonOpts);

	public static TypeStore Parse(string? json)
	{
		// Whitespace-only text counts as empty and gives null, as does any exception thrown while
		// deserializing.
		if (string.IsNullOrWhiteSpace(json)) return null;
		try { return JsonSerializer.Deserialize<TypeStore>(json, JsonOpts); }
		catch (Exception) { return null; }
	}
}

/// <summary>Chuyển khối giá trị của item loại thành Dictionary&lt;string, object?&gt; (số, chuỗi, bool, null).</summary>
internal sealed class TypeValuesConverter : JsonConverter<Dictionary<string, object?>>
{
	public override Dictionary<string, object?> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		var d = new Dictionary<string, object?>(StringComparer.Ordinal);
		if (reader.TokenType == JsonTokenType.Null) return d;
		// A token that is not an object, such as an array, is skipped whole and gives an empty
		// dictionary.
		if (reader.TokenType != JsonTokenType.StartObject) { reader.Skip(); return d; }
		while (reader.Read())
		{
			if (reader.TokenType == JsonTokenType.EndObject) break;
			if (reader.TokenType != JsonTokenType.PropertyName) continue;
			var key = reader.GetString() ?? "";
			if (!reader.Read()) break;
			switch (reader.TokenType)
			{
				// Every number comes back as a double, so 3 is read as 3.0.
				case JsonTokenType.Number: d[key] = reader.GetDouble(); break;
				case JsonTokenType.String: d[key] = reader.GetString(); break;
				case JsonTokenType.True: d[key] = true; break;
				case JsonTokenType.False: d[key] = false; break;
				case JsonTokenType.Null: d[key] = null; break;
				// Nested objects and arrays are skipped, so their keys are dropped.
				default: reader.Skip(); break;
			}
		}
		return d;
	}
	public override void Write(Utf8JsonWriter writer, Dictionary<string, object?> value, JsonSerializerOptions options)
	{
		writer.WriteStartObject();
		foreach (var kv in value ?? [])
		{
			writer.WritePropertyName(kv.Key);
			switch (kv.Value)
			{
				case null: writer.WriteNullValue(); break;
				// NaN and infinities have no JSON number form, so they are written as null.
				case double num when double.IsFinite(num): writer.WriteNumberValue(num); break;
				case double: writer.WriteNullValue(); break;
				case bool flag: writer.WriteBooleanValue(flag); break;
				case string text: writer.WriteStringValue(text); break;
				// Other numeric types such as int or decimal are written as doubles, converted
				// with the invariant culture.
				case IConvertible conv: writer.WriteNumberValue(Convert.ToDouble(conv, System.Globalization.CultureInfo.InvariantCulture)); break;
				default: writer.WriteStringValue(kv.Value.ToString()); break;
			}
		}
		writer.WriteEndObject();
	}
}
