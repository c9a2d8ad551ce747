/*
 * Declares a JSON value edited by path through update and delete.
 */
namespace Oblatix.CyveTor.Server.Setup.DatabaseHandling;

public interface IJsonUpdater<out T>
{
    T Value { get; }

    void Update(string path, string value);
    void Delete(string path);
}
