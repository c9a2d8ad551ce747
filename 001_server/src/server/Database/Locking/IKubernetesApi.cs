/*
 * Declares listing Kubernetes pods by name, with an optional cancellation token.
 */
namespace Oblatix.CyveTor.Server.Database.Locking;

public interface IKubernetesApi
{
    Task<k8s.Models.V1PodList> ListPodsAsync(string name, CancellationToken cancellationToken = default);
}
