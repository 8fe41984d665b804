using System.Text.Json.Serialization;

namespace GalneTroCore;

/// <summary>
/// Source-generated JSON metadata, as NativeAOT has no reflection-based serializer.
/// </summary>
[JsonSerializable(typeof(string[]))]
internal sealed partial class CoreJson : JsonSerializerContext;
