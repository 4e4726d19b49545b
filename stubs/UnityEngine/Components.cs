// Stand-in for the Unity engine (GameObject, Component, Behaviour, MonoBehaviour, Transform): plain working replacement, not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every live game object, in creation order: the scene registry.
        internal static readonly List<GameObject> s_live = new List<GameObject>();

        internal readonly List<Component> _components = new List<Component>();
        private bool _destroying;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform._gameObject = this;
            _components.Add(transform);
            s_live.Add(this);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is stored as the layer here, with no range check; Unity accepts only layers 0 to
        /// 31 and logs an error for any other value.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag and CompareTag only compares the text. Unity throws when
        /// a tag that is not defined in the project is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeInHierarchy
        {
            get
            {
                // Only destruction makes an object inactive here, because objects have no active
                // flag of their own. In Unity, an object is also inactive when it or any ancestor
                // has been switched off with SetActive(false).
                if (_destroyed || _destroying) return false;
                Transform parent = transform._parent;
                return parent is null || parent.gameObject.activeInHierarchy;
            }
        }

        // Brings every MonoBehaviour below here in line with the hierarchy: Awake/OnEnable when it became active, OnDisable when not.
        internal void RefreshHierarchy()
        {
            foreach (Component c in _components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.SyncState();
            }
            foreach (Transform child in transform._children.ToArray())
            {
                child.gameObject.RefreshHierarchy();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._gameObject = this;
            _components.Add(c);
            c.Attached();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (!c._destroyed && c is T t) return t;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive, false);
            return list.ToArray();
        }

        // Depth first, this object first; inactive objects (and so their children) are skipped unless asked for.
        private bool Collect<T>(List<T> list, bool includeInactive, bool firstOnly)
        {
            if (_destroyed || (!includeInactive && !activeInHierarchy)) return false;
            foreach (Component c in _components)
            {
                if (!c._destroyed && c is T t)
                {
                    list.Add(t);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in transform._children)
            {
                if (child.gameObject.Collect(list, includeInactive, firstOnly) && firstOnly) return true;
            }
            return false;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; !(t is null); t = t._parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (_destroying || _destroyed) return;
            _destroying = true;
            // First the whole tree goes inactive (OnDisable, coroutines stop), then each part is destroyed (OnDestroy).
            RefreshHierarchy();
            DestroyTree();
            Transform parent = transform._parent;
            if (!(parent is null)) parent._children.Remove(transform);
        }

        private void DestroyTree()
        {
            _destroying = true;
            foreach (Component c in _components.ToArray())
            {
                if (!(c is Transform)) c.Removing();
            }
            foreach (Component c in _components) c._destroyed = true;
            foreach (Transform child in transform._children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            s_live.Remove(this);
            _destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?.transform;

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);

        internal override string GetName() => !(_gameObject is null) ? _gameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (!(_gameObject is null)) _gameObject.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);

        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

        // Just added to its game object.
        internal virtual void Attached()
        {
        }

        // About to be destroyed (alone or with its game object).
        internal virtual void Removing()
        {
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead. Destroying the transform component is not allowed.");
                return;
            }
            Removing();
            _gameObject._components.Remove(this);
            _destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) mb.SyncState();
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        // OnEnable sent and OnDisable not yet: the behaviour takes part in the loop.
        internal bool _onEnabled;
        internal bool _started;
        private bool _removing;

        internal override void Attached() => SyncState();

        internal override void Removing()
        {
            _removing = true;
            SyncState();
            if (_awoken) StandInLoop.Send(this, "OnDestroy");
        }

        // Sends whichever of Awake, OnEnable, OnDisable the current state calls for. Coroutines stop once the object is inactive.
        internal void SyncState()
        {
            if (_destroyed || _gameObject is null) return;
            bool active = !_removing && _gameObject.activeInHierarchy;
            if (!active) StandInLoop.StopCoroutines(this);
            if (active && !_awoken)
            {
                _awoken = true;
                StandInLoop.Send(this, "Awake");
                if (_destroyed) return;
                active = !_removing && _gameObject.activeInHierarchy;
            }
            bool on = active && enabled;
            if (on && !_onEnabled)
            {
                _onEnabled = true;
                StandInLoop.Send(this, "OnEnable");
            }
            else if (!on && _onEnabled)
            {
                _onEnabled = false;
                StandInLoop.Send(this, "OnDisable");
            }
        }

        // Runs the routine up to its first yield now; the loop resumes it afterwards.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("Coroutine 'routine' is null");
                return null;
            }
            if (_destroyed || _gameObject is null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return StandInLoop.StartRoutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine?.Stop();
        }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        /// <summary>
        /// Scale is fixed at one here because nothing can change it. TransformPoint and
        /// InverseTransformPoint therefore never scale in practice, while in Unity localScale can
        /// be set and changes both.
        /// </summary>
        private readonly Vector3 _localScale = Vector3.one;

        internal Transform()
        {
        }

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        // Local point -> world, through scale, rotation and position of each level up.
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = _localRotation * Vector3.Scale(_localScale, position) + _localPosition;
            return _parent is null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = _parent is null ? position : _parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(Div(p.x, _localScale.x), Div(p.y, _localScale.y), Div(p.z, _localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        // Setting the parent keeps the world position and rotation, as SetParent(p, true).
        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == null) parent = null;
            if (ReferenceEquals(parent, _parent)) return;
            if (!(parent is null) && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make '" + name + "' a child of its own descendant '" + parent.name + "'.");
                return;
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (wasActive != gameObject.activeInHierarchy) gameObject.RefreshHierarchy();
        }

        // True for itself too, as Unity.
        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (Transform t = this; !(t is null); t = t._parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!(t._parent is null)) t = t._parent;
                return t;
            }
        }
    }
}
