namespace Fenvodor.Apim;

// The ACME account for one authority.
internal sealed record SiteAccountFile(string Authority, string Directory, string Key, string Url);
