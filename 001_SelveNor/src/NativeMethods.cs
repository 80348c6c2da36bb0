/*
 * Imports the Windows shell function PathIsNetworkPath, which tells whether a path string names a
 * network resource.
 */
namespace SelveNor
{
    using System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool PathIsNetworkPath(string path);
    }
}
