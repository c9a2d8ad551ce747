/*
 * Declares starting the plugin scheduler synchronously and stopping it asynchronously.
 */
namespace Oblatix.CyveTor.Server.Plugins.Scheduler;

public interface IPluginScheduler
{
    void Start();
    Task Stop();
}
