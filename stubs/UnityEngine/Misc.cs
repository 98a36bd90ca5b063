// Stand-in for Unity's LayerMask, Random, Gradient (+ keys) and AnimationCurve.

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
    }

    public static class Random
    {
        private static System.Random rng = new System.Random();

        /// Max exclusive; returns min when max <= min.
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? minInclusive + rng.Next(maxExclusive - minInclusive) : minInclusive;
    }

    // Plumbing: nothing here reads gradients or curves back.
    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public class AnimationCurve
    {
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }
}
