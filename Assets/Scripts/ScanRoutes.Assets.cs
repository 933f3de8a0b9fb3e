using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Routing;

/// <summary>
/// Serves stored assets at the localUrl that ScanStore and ScanAutoMaskStore hand out.
/// </summary>
public partial class ScanRoutes
{
	[Route(HttpVerbs.Get, "/v1/asset/{id}/file")]
	public Task GetAssetFile(string id)
	{
		return StreamAssetFile(id);
	}
}
