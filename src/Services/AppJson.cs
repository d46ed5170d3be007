using System.Text.Json;
using System.Text.Json.Serialization;

namespace AutoIntake.Services;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(IntakeConfig))]
[JsonSerializable(typeof(Manifest))]
[JsonSerializable(typeof(ResumeState))]
internal partial class AppJson : JsonSerializerContext
{
}
