// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour): identity, hierarchy, Instantiate and Destroy, done in plain C#.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal int instanceId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal string objectName = string.Empty;

        public Object() { Engine.Register(this); }

        public virtual string name { get { return objectName; } set { objectName = value ?? string.Empty; } }
        public int GetInstanceID() { return instanceId; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return instanceId; }
        internal static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        public static void Destroy(Object o) { if (!IsNull(o)) Engine.pendingDestroy.Add(o); }
        public static void DestroyImmediate(Object o) { if (!IsNull(o)) Engine.DestroyNow(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o is Component ? ((Component)o).gameObject : null);
            if (go == null) return;
            go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyHandle;
        }

        protected virtual Object CloneObject() { Object copy = (Object)MemberwiseClone(); Engine.Register(copy); return copy; }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original, null, false); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return Instantiate(original, position, rotation, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Instantiate((Object)original, parent, false);
            Transform t = copy is GameObject ? ((GameObject)(Object)copy).transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject;
            Component comp = original as Component;
            if (go == null && comp == null) return original.CloneObject();
            GameObject source = go ?? comp.gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Engine.CloneHierarchy(source, parent, worldPositionStays, map);
            return go != null ? (Object)copy : map[comp];
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeFlag = true;
        [NonSerialized] internal int sceneHandle;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (Type t in components) AddComponent(t); }
        internal GameObject(string name, bool withTransform)
        {
            objectName = name ?? string.Empty;
            sceneHandle = Engine.assetMode > 0 ? SceneManager.AssetHandle : SceneManager.activeHandle;
            if (withTransform) Attach(new Transform());
        }

        internal void Attach(Component c) { c.owner = this; components.Add(c); }

        public GameObject gameObject { get { return this; } }
        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return activeFlag; } }
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                Transform t = transform;
                while (true) { if (!t.owner.activeFlag) return false; if (t.parentT == null) break; t = t.parentT; }
                return t.owner.sceneHandle != SceneManager.AssetHandle;
            }
        }
        public Scene scene { get { return SceneManager.SceneFor(transform.root.gameObject.sceneHandle); } }

        /// <summary>
        /// Passing false only clears the flag, so no component callbacks run, unlike Unity, which
        /// calls OnDisable on the object's enabled behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            activeFlag = value;
            if (value) Engine.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform) return transform;
                return Transform.Replace(transform, new RectTransform());
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.OnAdded();
            if (c is MonoBehaviour && activeInHierarchy) Engine.AwakeOne((MonoBehaviour)c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (!IsNull(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() { return Engine.Collect<T>(this, typeof(T), false, true, true); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { Component[] all = Engine.Collect<Component>(this, type, true, includeInactive, false); return all.Length > 0 ? all[0] : null; }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Engine.Collect<T>(this, typeof(T), true, includeInactive, true); }
        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
        /// <summary>
        /// Inactive ancestors and the object itself are searched even when inactive, unlike Unity,
        /// whose default GetComponentInParent skips inactive GameObjects.
        /// </summary>
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parentT)
            {
                Component c = t.owner.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>
        /// The whole string is matched against each object's own name, so a name containing '/' is
        /// not treated as a path, unlike Unity, which walks the hierarchy for such names.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        /// <summary>
        /// Every shape except the cylinder gets unit bounds, and every shape except the cube
        /// reports 515 vertices, unlike Unity, where the plane spans 10 by 10 units and the quad
        /// has 4 vertices. Plane and Quad also receive a CapsuleCollider here, whereas Unity gives
        /// them a MeshCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Mesh mesh = new Mesh();
            mesh.name = type.ToString();
            mesh.bounds = new Bounds(Vector3.zero, type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one);
            mesh.vertexCount = type == PrimitiveType.Cube ? 24 : 515;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner != null ? owner.name : objectName; } set { if (owner != null) owner.name = value; } }
        internal virtual void OnAdded() { }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return owner.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
        public Component GetComponentInParent(Type type) { return owner.GetComponentInParent(type); }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;
        /// <summary>
        /// The setter only stores the flag in this stub, unlike Unity, which calls OnEnable or
        /// OnDisable when the value changes on an active object.
        /// </summary>
        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isActiveAndEnabled { get { return m_Enabled && owner != null && owner.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine); }
        public void StopCoroutine(Coroutine routine) { if (!ReferenceEquals(routine, null)) routine.done = true; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal List<Transform> children = new List<Transform>();
        [SerializeField] internal Vector3 localPos = Vector3.zero;
        [SerializeField] internal Quaternion localRot = Quaternion.identity;
        [SerializeField] internal Vector3 localScl = Vector3.one;

        internal static Transform Replace(Transform old, Transform fresh)
        {
            GameObject go = old.owner;
            fresh.owner = go;
            fresh.localPos = old.localPos; fresh.localRot = old.localRot; fresh.localScl = old.localScl;
            fresh.parentT = old.parentT;
            fresh.children = old.children;
            foreach (Transform c in fresh.children) c.parentT = fresh;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = fresh;
            go.components[0] = fresh;
            old.destroyed = true;
            return fresh;
        }

        public virtual Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }
        public Vector3 localEulerAngles { get { return localRot.eulerAngles; } set { localRot = Quaternion.Euler(value); } }
        public Vector3 position
        {
            get { return parentT != null ? parentT.TransformPoint(localPosition) : localPosition; }
            set { localPosition = parentT != null ? parentT.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get { return parentT != null ? parentT.rotation * localRot : localRot; }
            set { localRot = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value; }
        }
        public Vector3 lossyScale { get { return parentT != null ? Vector3.Scale(parentT.lossyScale, localScl) : localScl; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRot * Vector3.Scale(localScl, p);
            return parentT != null ? parentT.TransformPoint(q) : q;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = parentT != null ? parentT.InverseTransformPoint(p) : p;
            Vector3 r = Quaternion.Inverse(localRot) * (q - localPosition);
            return new Vector3(Div(r.x, localScl.x), Div(r.y, localScl.y), Div(r.z, localScl.z));
        }
        private static float Div(float a, float b) { return Mathf.Abs(b) < 1e-12f ? 0f : a / b; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }

        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public int GetSiblingIndex() { return parentT != null ? parentT.children.IndexOf(this) : 0; }
        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Mathf.Clamp(index, 0, parentT.children.Count), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() { return new List<Transform>(children).GetEnumerator(); }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            if (parentT != null) parentT.children.Remove(this);
            else if (!IsNull(p)) owner.sceneHandle = p.root.owner.sceneHandle;
            parentT = IsNull(p) ? null : p;
            if (parentT != null) parentT.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = parentT != null ? parentT.lossyScale : Vector3.one;
                localScl = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (parentT != null && parentT.owner.activeInHierarchy) Engine.AwakeTree(owner);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in current.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }
    }
}
