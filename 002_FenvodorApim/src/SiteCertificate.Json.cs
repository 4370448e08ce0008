namespace Fenvodor.Apim
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(global::System.Text.Json.JsonSerializerDefaults.Web, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Fenvodor.Apim.SiteCertificateFile))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Fenvodor.Apim.SiteAccountFile))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Fenvodor.Apim.SiteClientCertificateFile))]
    internal sealed partial class SiteCertificateJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
