/*
 * Contract to load and to save an ordered LinkedList<T>.
 */
using System.Collections.Generic;
using TAInstaller.Helpers;

namespace TAInstaller.Util
{
    public interface IMRUStore<T>
    {
        LinkedList<T> Load();
        void Save(LinkedList<T> ranks);
    }
}
