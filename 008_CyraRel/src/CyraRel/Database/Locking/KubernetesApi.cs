/*
 * Lists pods in all namespaces, optionally narrowed to one exact pod name. The Kubernetes client
 * is built lazily on first use from the in-cluster configuration, or else from the local config
 * file.
 */
using k8s;
using k8s.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Database.Locking {
    public class KubernetesApi : IKubernetesApi
    {
        /// <summary>
        /// Lazy's default thread-safe mode runs Create once even when calls race.
        /// </summary>
        private readonly Lazy<IKubernetes> _lazyKubernetes = new(Create);

        private IKubernetes Kubernetes => _lazyKubernetes.Value;

        public async Task<V1PodList> ListPodsAsync(string? name, CancellationToken cancellationToken = default)
        {
            // A null name sends no field selector, so every pod in the cluster is returned.
            var fieldSelector = name is null ? null : "metadata.name=" + name;
            var response = await Kubernetes.CoreV1
                .ListPodForAllNamespacesWithHttpMessagesAsync(fieldSelector: fieldSelector, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            return response.Body;
        }

        private static IKubernetes Create()
        {
            return new Kubernetes(
                KubernetesClientConfiguration.IsInCluster() ?
                    KubernetesClientConfiguration.InClusterConfig() :
                    KubernetesClientConfiguration.BuildConfigFromConfigFile(useRelativePaths: true));
        }
    }
}
