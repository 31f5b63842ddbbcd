// Plain stand-in for the portal vendor's ASSECOPZP COM component, which is not to be had here:
// PZPDLL.Init() does nothing, so PzpLibrary.initAssecopzpLib runs without registering the DLL.
namespace ASSECOPZP_Library
{
    public class PZPDLL
    {
        public void Init()
        {
        }
    }
}
