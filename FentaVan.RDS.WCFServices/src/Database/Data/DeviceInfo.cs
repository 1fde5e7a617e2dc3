/*
 * Identifies a device by a string Id fixed at construction. Equality and hashing use only that Id,
 * so instances with the same Id act as the same key in dictionaries and sets.
 */
namespace FentaVan.RDS.WCFServices.Database.Data
{
    public class DeviceInfo
    {
        public DeviceInfo(string id)
        {
            Id = id;
        }

        public string Id { get; }

        #region Equals

        public override int GetHashCode()
        {
            // Equal Id strings give equal hashes, which keeps this consistent with Equals.
            return 391 + this.Id.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var other = obj as DeviceInfo;
            return this.Equals(other);
        }

        bool Equals(DeviceInfo device)
        {
            if (device == null)
            {
                return false;
            }

            return Id.Equals(device.Id);
        }

        #endregion
    }
}
