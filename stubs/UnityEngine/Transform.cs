// Stand-in for Unity's Transform and RectTransform: parent/child hierarchy with world values derived live from the parent chain.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp = Vector3.zero, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        internal Transform() { }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Transform parent { get => parentT; set => SetParent(value, true); }

        public Matrix4x4 localToWorldMatrix =>
            parentT is null ? Matrix4x4.TRS(lp, lr, ls) : parentT.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentT is null ? lp : parentT.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => lp = parentT is null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? lr : parentT.rotation * lr;
            set => lr = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        /// Accumulated scale (exact for the uniform scales the project uses).
        public Vector3 lossyScale => parentT is null ? ls : Vector3.Scale(parentT.lossyScale, ls);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;


        /// worldPositionStays keeps the world pose (scale as far as the new parent allows); otherwise the local pose is kept.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Reparent(parent, worldPositionStays);
            gameObject.RefreshTree();
        }

        internal void Reparent(Transform parent, bool worldPositionStays)
        {
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                ls = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
        }

        internal void SetParentRaw(Transform parent)
        {
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
        }

        /// Child by name; a path "a/b" walks down. Direct children only, as in Unity.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
                if ((t = t.children.Find(c => c.name == part)) is null) return null;
            return t;
        }

        internal virtual void CopyPose(Transform source)
        {
            lp = source.lp;
            lr = source.lr;
            ls = source.ls;
        }
    }

    /// Layout is plain: rect size = parent size · (anchorMax − anchorMin) + sizeDelta, anchoredPosition is the pivot's
    /// offset from the anchor reference point; changing anchors or pivot keeps anchoredPosition, as Unity's setters do.
    public sealed class RectTransform : Transform
    {
        static readonly Vector2 half = new Vector2(0.5f, 0.5f);
        Vector2 aMin = half, aMax = half, pv = half;

        internal RectTransform() { }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get => aMin; set { Vector2 a = anchoredPosition; aMin = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => aMax; set { Vector2 a = anchoredPosition; aMax = value; anchoredPosition = a; } }
        public Vector2 pivot { get => pv; set { Vector2 a = anchoredPosition; pv = value; anchoredPosition = a; } }

        Vector2 Size()
        {
            Vector2 d = sizeDelta;
            if (!(parentT is RectTransform p)) return d;
            Vector2 s = p.Size();
            return new Vector2(s.x * (aMax.x - aMin.x) + d.x, s.y * (aMax.y - aMin.y) + d.y);
        }

        public Rect rect
        {
            get { Vector2 s = Size(); return new Rect(-pv.x * s.x, -pv.y * s.y, s.x, s.y); }
        }

        Vector2 AnchorReference()
        {
            if (!(parentT is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            float fx = aMin.x + (aMax.x - aMin.x) * pv.x, fy = aMin.y + (aMax.y - aMin.y) * pv.y;
            return new Vector2(r.x + r.width * fx, r.y + r.height * fy);
        }

        public Vector2 anchoredPosition
        {
            get { Vector3 l = localPosition; Vector2 a = AnchorReference(); return new Vector2(l.x - a.x, l.y - a.y); }
            set { Vector2 a = AnchorReference(); localPosition = new Vector3(a.x + value.x, a.y + value.y, localPosition.z); }
        }

        /// Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            // A null array or one shorter than four throws here; Unity logs an error and returns
            // instead.
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }

        internal override void CopyPose(Transform source)
        {
            base.CopyPose(source);
            if (!(source is RectTransform s)) return;
            aMin = s.aMin;
            aMax = s.aMax;
            pv = s.pv;
            sizeDelta = s.sizeDelta;
        }
    }
}
