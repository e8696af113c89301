using System.ComponentModel;

// Records use init-only setters, which need this type. It exists nowhere in
// the .NET Framework, so it is supplied here.
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Hidden from IntelliSense because it exists only so the compiler can emit init accessors.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class IsExternalInit { }
}
