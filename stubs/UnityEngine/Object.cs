// Stand-in for Unity's Object: identity, destroyed-means-null, Destroy/DestroyImmediate and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        /// Every live object in creation order (FindObjectOfType, EngineLoop.Reset).
        internal static readonly List<Object> live = new List<Object>();
        int id;
        string objectName = "";
        internal bool wasDestroyed;

        public Object() => Register();

        void Register() { id = ++lastId; live.Add(this); }

        public string name
        {
            get => this is Component c && c.gameObject is object ? c.gameObject.name : objectName;
            set { if (this is Component c && c.gameObject is object) c.gameObject.name = value; else objectName = value; }
        }

        public int GetInstanceID() => id;

        static bool Alive(Object o) => o is object && !o.wasDestroyed;

        public static implicit operator bool(Object o) => Alive(o);

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return !Alive(b);
            if (b is null) return !Alive(a);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);

        public override int GetHashCode() => id;

        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// Outside a frame (set-up code, tests) a plain Destroy acts at once; inside EngineLoop.FixedStep it acts
        /// at the end of the frame, and with a delay once Time.time has passed it.
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t <= 0f && !EngineLoop.inFrame) DestroyImmediate(obj);
            else EngineLoop.ScheduleDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) obj.Kill();
        }

        internal virtual void Kill() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            wasDestroyed = true;
            live.Remove(this);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in live)
                if (o is T t && !o.wasDestroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)) return t;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.OfType<T>().Where(o => !o.wasDestroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();

        // ---- Instantiate: clones a GameObject hierarchy with its components (fields copied as Unity
        // serializes them, references into the cloned hierarchy remapped), or any other object field by field.

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, (position, rotation));

        static Object Clone(Object original, Transform parent, (Vector3, Quaternion)? pose)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                Object copy = original is ScriptableObject
                    ? (Object)Activator.CreateInstance(original.GetType(), true)
                    : (Object)FormatterServices.GetUninitializedObject(original.GetType());
                if (copy.id == 0) copy.Register();
                CopyFields(original, copy, !(original is ScriptableObject), new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && !(c is Transform))
                {
                    if (c is Behaviour b) ((Behaviour)pair.Value).isEnabled = b.isEnabled;
                    CopyFields(c, pair.Value, !(c is MonoBehaviour), map);
                }
            root.name = source.name + "(Clone)";
            Transform t = root.transform;
            if (parent) t.Reparent(parent, false);
            if (pose is (Vector3 p, Quaternion q)) t.SetPositionAndRotation(p, q);
            root.RefreshTree();
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform);
            map[source] = go;
            go.activeSelf = source.activeSelf;
            go.layer = source.layer;
            go.transform.CopyPose(source.transform);
            map[source.transform] = go.transform;
            foreach (Component c in source.components)
                if (!(c is Transform)) map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, map).transform.SetParentRaw(go.transform);
            return go;
        }

        /// native: every field (Unity's built-in state); otherwise only what Unity serializes for scripts:
        /// public or [SerializeField] fields (and auto-property backing fields) of serializable types.
        static void CopyFields(object from, object to, bool native, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // An auto-property's backing field is copied here whenever its type passes
                    // Serializable. Unity copies such a field only when it is marked [field:
                    // SerializeField], and does not recognise it by name.
                    if (!native && (f.IsInitOnly || f.IsNotSerialized || !Serializable(f.FieldType) ||
                        !(f.IsPublic || f.IsDefined(typeof(SerializeField)) || f.Name.EndsWith("k__BackingField")))) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), native, map));
                }
        }

        /// <summary>
        /// Any value type passes here. Unity serializes a custom struct only when it is marked
        /// [Serializable], so a struct field without the attribute is copied here but reset in
        /// Unity.
        /// </summary>
        static bool Serializable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsValueType ||
            (t.IsArray ? t.GetArrayRank() == 1 && Serializable(t.GetElementType()) :
             t.IsGenericType ? t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]) :
             t.IsSerializable && !t.IsAbstract && !IsSystem(t));

        static bool IsSystem(Type t) => t.Namespace != null && t.Namespace.StartsWith("System");

        static object CopyValue(object v, bool native, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                // A null field stays null in the copy. For a script's null field of a serializable
                // class, Unity's serializer gives the clone a fresh default instance instead.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), native, map), i);
                    return arr;
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || t.IsValueType && IsSystem(t)) return v;
            if (t.IsGenericType && (v is IList || v is IDictionary))
            {
                object n = Activator.CreateInstance(t);
                if (v is IDictionary d) foreach (DictionaryEntry e in d) ((IDictionary)n).Add(CopyValue(e.Key, native, map), CopyValue(e.Value, native, map));
                else foreach (object e in (IList)v) ((IList)n).Add(CopyValue(e, native, map));
                return n;
            }
            if (!IsSystem(t) && (t.IsValueType || t.IsSerializable || native && t.Assembly == typeof(Object).Assembly))
            {
                object n = t.IsValueType ? v : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) is ConstructorInfo ctor
                    ? ctor.Invoke(null) : FormatterServices.GetUninitializedObject(t);
                CopyFields(v, n, native || t.IsValueType, map);
                return n;
            }
            return v;
        }
    }

    /// Marks a private field as serialized, so Instantiate copies it.
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }

    /// Update order among behaviours: lower first, then in order of creation.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            MonoBehaviour.Message(so, "Awake")?.Invoke(so, null);
            MonoBehaviour.Message(so, "OnEnable")?.Invoke(so, null);
            return so;
        }
    }
}
