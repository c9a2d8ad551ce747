/*
 * JSON lock payload that names the pod holding the database lock.
 */
namespace Oblatix.CyveTor.Server.Database.Locking {
    public class KubernetesDatabaseLockDto
    {
    public string PodName { get; set; } = null!;
}
}
