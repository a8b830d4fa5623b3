using System.Text.Json;
using System.Text.Json.Serialization;
namespace Downloader.Serializer {
    [JsonSourceGenerationOptions(WriteIndented = false)]
    [JsonSerializable(typeof(PackageInfo))]

    internal partial class JsonBinarySerializerContext : JsonSerializerContext {
    }
}
