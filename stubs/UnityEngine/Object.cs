// Stand-in for the Unity engine (UnityEngine.Object, the scene registry, Find*, Destroy): plain working replacement, not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        private static int s_nextId;
        private readonly int _id;
        private string _name = "";
        // Set once destroyed: from then on the object compares equal to null.
        internal bool _destroyed;

        public Object()
        {
            _id = ++s_nextId;
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => _name;

        internal virtual void SetName(string value) => _name = value;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        // Unity's equality: a destroyed object equals null; two live objects are equal only if they are the same object.
        public static bool operator ==(Object x, Object y)
        {
            if (x is null) return y is null || y._destroyed;
            if (y is null) return x._destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !(exists is null) && !exists._destroyed;

        public override bool Equals(object other)
        {
            if (other is Object o) return ReferenceEquals(this, o);
            return other == null && _destroyed;
        }

        public override int GetHashCode() => _id;

        public override string ToString() => _destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // Destroys at once (Unity defers to the end of the frame).
        public static void Destroy(Object obj)
        {
            if (!(obj is null)) obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!(obj is null)) obj.DestroyNow();
        }

        // Kept when StandInLoop.LoadScene replaces the scene.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._keepOnLoad = true;
        }

        internal bool _keepOnLoad;

        internal virtual void DestroyNow()
        {
            _destroyed = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Find<T>(false, sortMode).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Find<T>(findObjectsInactive == FindObjectsInactive.Include, sortMode).ToArray();

        public static T FindObjectOfType<T>() where T : Object
        {
            List<T> all = Find<T>(false, FindObjectsSortMode.None);
            return all.Count > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => Find<T>(includeInactive, FindObjectsSortMode.None).ToArray();

        // Live game objects and their components, in creation order. As Unity, objects flagged DontSave are left out.
        private static List<T> Find<T>(bool includeInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_live)
            {
                if (go._destroyed || (go.hideFlags & HideFlags.DontSave) != 0) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go._components)
                {
                    if (!c._destroyed && c is T t) found.Add(t);
                }
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a._id.CompareTo(b._id));
            return found;
        }
    }
}
