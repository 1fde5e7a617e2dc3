/*
 * Defines the lifecycle states of a release and of its download or install task.
 */
namespace FentaVan.RDS.WCFServices.Database.Data
{
    public enum EReleaseState
    {
        Withdrawn,
        ReadyToDownload,
        ReadyToInstall,
        Delete
    }

    public enum ETaskState
    {
        Wait,
        InProgress,
        Paused,
        Error,
        Complete,
        Deleted,
        Stopped
    }
}
