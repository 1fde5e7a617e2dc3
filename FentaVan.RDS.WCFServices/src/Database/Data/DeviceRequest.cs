/*
 * Carries only the application type that a device request names.
 */
namespace FentaVan.RDS.WCFServices.Database.Data
{
    public class DeviceRequest
    {
        public string AppType
        {
            get;
            set;
        }
    }
}
