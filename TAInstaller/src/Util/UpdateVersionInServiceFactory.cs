/*
 * Delegate turning a Version into an untyped object that callers must cast.
 */
using System;

namespace TAInstaller.Util
{
    internal delegate object UpdateVersionInServiceFactory(Version v);
}
