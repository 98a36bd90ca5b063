// Stand-in for the game's ChildLocator: named child transforms of a model, in a private array.
using UnityEngine;

public class ChildLocator : MonoBehaviour
{
    [System.Serializable]
    public struct NameTransformPair
    {
        public string name;
        public Transform transform;
    }

    [SerializeField] private NameTransformPair[] transformPairs = new NameTransformPair[0];
}
