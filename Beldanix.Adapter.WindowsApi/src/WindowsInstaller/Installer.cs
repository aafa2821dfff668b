namespace WindowsInstaller
{
    using System.Runtime.InteropServices;

    // Stands in for the interop types of the Windows Installer automation object
    // ("WindowsInstaller.Installer"), with only the members WindowsApi.GetMsiComponentPath names.
    // C# can't declare COM properties that take arguments, so RelatedProducts and ComponentPath are
    // declared as properties returning indexers: this compiles the call but does not reach a real
    // Windows Installer (Mono can't create the COM object at all; nothing calls the method yet).
    [ComImport]
    [Guid("000C1090-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Installer
    {
        [DispId(53)]
        StringListByKey RelatedProducts { get; }

        [DispId(22)]
        StringByKeys ComponentPath { get; }
    }

    [ComImport]
    [Guid("000C1093-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface StringList
    {
        [DispId(0)]
        string this[int index] { get; }

        [DispId(1)]
        int Count { get; }
    }

    public interface StringListByKey
    {
        [DispId(0)]
        StringList this[string upgradeCode] { get; }
    }

    public interface StringByKeys
    {
        [DispId(0)]
        string this[string productCode, string componentId] { get; }
    }
}
