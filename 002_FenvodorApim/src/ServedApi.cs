using Fenvodor.Contracts.Wire;

namespace Fenvodor.Apim;

/// <summary>
/// An API version the instance serves and the gateway table it was built from.
/// </summary>
public sealed record ServedApi(RouteTable Table, ApiEntry Api, ApiVersionEntry Version)
{
	/// <summary>
	/// Only the API's name; the version isn't part of it.
	/// </summary>
	public string QualifiedName => Api.QualifiedName;
}
