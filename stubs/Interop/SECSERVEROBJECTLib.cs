// Stand-in: COM interop declarations of the licence server (SECSERVEROBJECTLib). Only the members that
// AfamCaseManager calls are declared. No class here implements them: the code creates the server through
// COM by its CLSID, which can't be done on this machine, and its own catch then refuses the licence.
using System.Runtime.InteropServices;

namespace Interop.SECSERVEROBJECTLib
{
    public enum LicenseImportance_enum
    {
        liNotCritical = 0
    }

    public enum LicenseStatus_enum
    {
        lsNotFound = 0
    }

    [ComImport, Guid("8A2C5E0B-3F4D-4C6A-9E17-2B5D7F9A1C30"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISecCallback
    {
    }

    [ComImport, Guid("5D1E7C42-9B63-4F08-A2C4-6E8F0B3D5A71"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISecServer
    {
        string CheckoutLicense(string name, string ver, out int cookie, ISecCallback usercallback, LicenseImportance_enum importance);
        LicenseStatus_enum ValidateLicense(int cookie, int wait);
        void ReleaseLicense(int cookie);
    }

    [ComImport, Guid("5D1E7C42-9B63-4F08-A2C4-6E8F0B3D5A71")]
    public interface SecServer : ISecServer
    {
    }
}
