/*
 * Identifies an event source by Name; UpdatePropertyEventHandler passes it as the sender.
 */
using TAInstaller.Ring;

namespace TAInstaller.Interfaces
{
    public interface IAppEventManager
    {
        string Name { get; }
    }
}
