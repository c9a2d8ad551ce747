/*
 * Database lock whose value is JSON naming the holder's pod, taken from the machine name.
 * Ownership compares that name with the local machine name, ignoring case. The owner counts as
 * alive when a pod with that name exists in any phase other than Succeeded or Failed.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;
using Oblatix.CyveTor.Shared.Extensions;
using Oblatix.CyveTor.Shared.Json;
using k8s.Models;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Database.Locking {
    public class KubernetesDatabaseLockProvider(IKubernetesApi kubernetesApi) : IDatabaseLockProvider
{
    /// <summary>
    /// A null value is never owned.
    /// </summary>
    public bool IsLockOwnedByMe(string value) => value != null && LockBelongsToPod(CreateDto(value), Environment.MachineName);

    public async Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default)
    {
        if (value is null)
        {
            return false;
        }

        var lockDto = CreateDto(value);
        V1PodList pods = await kubernetesApi.ListPodsAsync(lockDto.PodName, cancellationToken).ConfigureAwait(false);
        // No matching pod gives false. Pending, Running or Unknown phases count as alive.
        return pods.Items.Any(p => !p.Status.Phase.IsAnyOf("Succeeded", "Failed"));
    }

    public string CreateLock()
    {
        KubernetesDatabaseLockDto lockDto = new() { PodName = Environment.MachineName };
        return JsonConvert.SerializeObject(lockDto, JsonSettings.Default);
    }

    private bool LockBelongsToPod(KubernetesDatabaseLockDto lockDto, string podName) => lockDto.PodName.Equals(podName, StringComparison.OrdinalIgnoreCase);

    private KubernetesDatabaseLockDto? CreateDto(string value) => JsonConvert.DeserializeObject<KubernetesDatabaseLockDto>(value);
}
}
