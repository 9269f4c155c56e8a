/*
 * Stand-in for SolidWorks.Interop.swpublished.ISwAddin: the interface through which SolidWorks
 * connects an add-in, handing it the application object and a cookie.
 */
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}
