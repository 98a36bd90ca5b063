// Stand-in for UnityEngine.Rendering enums used by renderers and meshes.
namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}
