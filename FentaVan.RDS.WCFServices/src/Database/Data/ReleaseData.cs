/*
 * Holds release metadata in two shapes. ReleaseDataV2 carries an application type with download,
 * checksum, signature and size fields. ReleaseData adds an Id, a name, release and task states,
 * progress, a lock flag and a validity window. Only ReleaseData defines equality, and it compares
 * ReleaseName alone, so two records with different Ids but the same name count as equal.
 */
using System;

namespace FentaVan.RDS.WCFServices.Database.Data
{
    /// <summary>
    /// This version of the ReleaseData class is used on the BIOS interface
    /// </summary>

    public class ReleaseDataV2
    {
        public string AppType { get; set; }

        public string Checksum { get; set; }

        public string DownloadUri { get; set; }

        public long FileSize { get; set; }

        public long InstalledSetupSize { get; set; }

        public string Signature { get; set; }

        public string Version { get; set; }
    }


    /// <summary>
    /// This version of the ReleaseData class is used on the Diagnose Web Interface
    /// </summary>

    public class ReleaseData
    {
        public string Checksum { get; set; }

        public string DownloadPath { get; set; }

        public string DownloadUri { get; set; }

        public string Id { get; set; }

        public string InfoUri { get; set; }

        public bool Locked { get; set; }

        public int Progress { get; set; }

        public string ReleaseName { get; set; }

        public EReleaseState ReleaseState { get; set; }

        public string Signature { get; set; }

        public ETaskState TaskState { get; set; }

        public DateTime ValidFrom { get; set; }

        public DateTime ValidTill { get; set; }

        public long FileSize { get; set; }

        public long InstalledSetupSize { get; set; }

        #region Equals

        public override bool Equals(object obj)
        {
            // Any object that is not a ReleaseData becomes null through the as cast, so it
            // compares unequal.
            return obj != null && Equals(obj as ReleaseData);
        }

        private bool Equals(ReleaseData other)
        {
            // The string comparison is case-sensitive, so names that differ only in letter case
            // are unequal.
            return other != null && ReleaseName.Equals(other.ReleaseName);
        }

        public override int GetHashCode()
        {
            var hash = 17;
            // A null ReleaseName leaves the hash at 17, so all unnamed releases share one hash.
            if (ReleaseName != null)
            {
                // Only ReleaseName feeds the hash, which matches Equals. Records that are equal by
                // name always hash alike.
                hash = hash * 23 + ReleaseName.GetHashCode();
            }
            return hash;
        }

        #endregion 
    }
}
