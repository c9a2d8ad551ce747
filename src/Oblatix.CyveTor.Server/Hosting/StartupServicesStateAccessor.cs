namespace Oblatix.CyveTor.Server.Hosting;

/// <summary>
/// TEMPORARY: the same class as at the end of 001_server/src/Startup.cs; deleted when that file comes into the build.
/// </summary>
public class StartupServicesStateAccessor
{
    public StartupServicesState State { get; private set; }

    public void SetStarted() => State = StartupServicesState.Started;
}
