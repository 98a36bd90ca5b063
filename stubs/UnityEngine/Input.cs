// Stand-in for Unity's legacy Input: the keyboard keys the host holds down.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { LeftControl = 306, RightControl = 305 }

    public static class Input
    {
        /// Stand-in only: the host (example, tests) adds and removes the keys it holds.
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
    }
}
