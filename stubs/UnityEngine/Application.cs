// Stand-in for the Unity engine's Application: the engine version string the add-on reports.
namespace UnityEngine
{
    public static class Application
    {
        public static string unityVersion => "stand-in";
    }
}
