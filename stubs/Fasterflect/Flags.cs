// Stand-in for the Fasterflect package, which is not served here: only the flags that
// Telrovik.Utils uses.
using System;
using System.Reflection;

namespace Fasterflect
{
    [Flags]
    public enum Flags
    {
        InstancePublic = BindingFlags.Instance | BindingFlags.Public,
        // A bit that BindingFlags does not use.
        ExcludeHiddenMembers = 1 << 30
    }
}
