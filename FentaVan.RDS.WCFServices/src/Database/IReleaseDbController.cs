/*
 * Declares the release queries: every release in its full form, or V2 records for a given
 * application type.
 */
using System.Collections.Generic;
using FentaVan.RDS.WCFServices.Database.Data;

namespace FentaVan.RDS.WCFServices.Database
{
    public interface IReleaseDbController
	{
	    List<ReleaseData> GetAllReleases();
	    List<ReleaseDataV2> GetAllReleasesV2(string appType);
    }
}
