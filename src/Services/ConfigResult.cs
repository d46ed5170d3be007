using System.Text.Json.Serialization;

namespace AutoIntake.Services;

/// How fetching an intake config ended.
public enum ConfigStatus { Ok, CodeNotFound, Expired, ServerError, Malformed, NetworkError }

/// The outcome of fetching an intake config: a status, the config when it worked, and optional detail.
public sealed record ConfigResult(ConfigStatus Status, IntakeConfig? Config = null, string? Detail = null);

/// The intake config the server hands back: where to upload, and the scoped credentials to do it with.
public sealed class IntakeConfig
{
    /// <summary>
    /// Names bind exactly as written here; System.Text.Json matches case-sensitively by default.
    /// </summary>
    [JsonPropertyName("v")]              public int    Version { get; init; }
    [JsonPropertyName("accelerate")]     public bool   Accelerate { get; init; }
    [JsonPropertyName("created")]        public DateTimeOffset Created { get; init; }
    // When this config stops being valid, as given by the API.
    [JsonPropertyName("expires")]        public DateTimeOffset Expires { get; init; }
    /// True once the config can no longer be trusted.
    public bool IsExpired => DateTimeOffset.UtcNow >= Expires;
    [JsonPropertyName("intake")]         public string Intake { get; init; } = "";
    [JsonPropertyName("label")]          public string Label { get; init; } = "";
    [JsonPropertyName("box")]            public string Box { get; init; } = "";
    [JsonPropertyName("bucket")]         public string Bucket { get; init; } = "";
    /// <summary>
    /// Used when the config omits "region".
    /// </summary>
    [JsonPropertyName("region")]         public string Region { get; init; } = "us-east-1";
    [JsonPropertyName("prefix")]         public string Prefix { get; init; } = "";
    /// <summary>
    /// A missing "contact" still gives readable text to show the user.
    /// </summary>
    [JsonPropertyName("contact")]        public string Contact { get; init; } = "your DALNOTIX contact";
    [JsonPropertyName("access_key_id")]  public string AccessKeyId { get; init; } = "";
    [JsonPropertyName("secret_access_key")] public string SecretAccessKey { get; init; } = "";
}
