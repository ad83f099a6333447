// Stand-in: COM interop declarations of the tracking key (AppInitLib). Only the member that AfamCaseManager
// calls is declared. No class here implements it: the code creates the object through COM by its CLSID,
// which can't be done on this machine, and its own catch passes over it.
using System.Runtime.InteropServices;

namespace Interop.AppInitLib
{
    [ComImport, Guid("3F9B2D14-7C58-4E21-B06A-91D4C7E2F853"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAppDataInitObject
    {
        void appdatainit(string name, out bool parVal, out string licName);
    }

    [ComImport, Guid("3F9B2D14-7C58-4E21-B06A-91D4C7E2F853")]
    public interface AppDataInitObject : IAppDataInitObject
    {
    }
}
