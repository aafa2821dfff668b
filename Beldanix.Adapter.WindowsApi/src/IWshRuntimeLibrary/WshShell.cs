namespace IWshRuntimeLibrary
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    // Stands in for the embedded interop types of the Windows Script Host shell object
    // ("WScript.Shell") beside IWshShortcut, with only CreateShortcut that
    // WindowsApi.PatchShortcutTargetPath names.
    [ComImport]
    [Guid("41904400-BE18-11D3-A28B-00104BD35090")]
    [CoClass(typeof(WshShellClass))]
    public interface WshShell
    {
        [DispId(1002)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string pathLink);
    }

    [ComImport]
    [Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")]
    [ClassInterface(ClassInterfaceType.None)]
    public class WshShellClass
    {
    }
}
