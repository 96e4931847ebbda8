// Stand-in for the engine: first skeleton of the object model. The engine stand-in's owner replaces
// this file with the real object model, frame loop and lifecycle (see README).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => throw new NotImplementedException();
        public static implicit operator bool(Object o) => throw new NotImplementedException();
        public static bool operator ==(Object a, Object b) => throw new NotImplementedException();
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public static void Destroy(Object o) => throw new NotImplementedException();
        public static void Destroy(Object o, float t) => throw new NotImplementedException();
        public static void DestroyImmediate(Object o) => throw new NotImplementedException();
        public static void DontDestroyOnLoad(Object o) => throw new NotImplementedException();
        public static T Instantiate<T>(T original) where T : Object => throw new NotImplementedException();
        public static T Instantiate<T>(T original, Transform parent) where T : Object => throw new NotImplementedException();
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => throw new NotImplementedException();
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => throw new NotImplementedException();
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => throw new NotImplementedException();
        public static T FindObjectOfType<T>() where T : Object => throw new NotImplementedException();
        public static T FindAnyObjectByType<T>() where T : Object => throw new NotImplementedException();
        public static T[] FindObjectsOfType<T>() where T : Object => throw new NotImplementedException();
    }

    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public sealed class GameObject : Object
    {
        public GameObject() { }
        public GameObject(string name) { }
        public GameObject(string name, params Type[] components) { }
        public Transform transform => throw new NotImplementedException();
        public GameObject gameObject => this;
        public bool activeSelf => throw new NotImplementedException();
        public bool activeInHierarchy => throw new NotImplementedException();
        public void SetActive(bool value) => throw new NotImplementedException();
        public string tag { get; set; }
        public int layer { get; set; }
        public bool CompareTag(string t) => throw new NotImplementedException();
        public T AddComponent<T>() where T : Component => throw new NotImplementedException();
        public Component AddComponent(Type t) => throw new NotImplementedException();
        public T GetComponent<T>() => throw new NotImplementedException();
        public Component GetComponent(Type t) => throw new NotImplementedException();
        public bool TryGetComponent<T>(out T c) => throw new NotImplementedException();
        public T GetComponentInChildren<T>(bool includeInactive = false) => throw new NotImplementedException();
        public T GetComponentInParent<T>(bool includeInactive = false) => throw new NotImplementedException();
        public T[] GetComponents<T>() => throw new NotImplementedException();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => throw new NotImplementedException();
        public static GameObject Find(string name) => throw new NotImplementedException();
        public static GameObject FindWithTag(string tag) => throw new NotImplementedException();
        public static GameObject[] FindGameObjectsWithTag(string tag) => throw new NotImplementedException();
    }

    public class Component : Object
    {
        public GameObject gameObject => throw new NotImplementedException();
        public Transform transform => throw new NotImplementedException();
        public string tag { get; set; }
        public bool CompareTag(string t) => throw new NotImplementedException();
        public T GetComponent<T>() => throw new NotImplementedException();
        public Component GetComponent(Type t) => throw new NotImplementedException();
        public bool TryGetComponent<T>(out T c) => throw new NotImplementedException();
        public T GetComponentInChildren<T>(bool includeInactive = false) => throw new NotImplementedException();
        public T GetComponentInParent<T>(bool includeInactive = false) => throw new NotImplementedException();
        public T[] GetComponents<T>() => throw new NotImplementedException();
        public void GetComponents<T>(List<T> results) => throw new NotImplementedException();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => throw new NotImplementedException();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => throw new NotImplementedException();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => throw new NotImplementedException();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; }
        public bool isActiveAndEnabled => throw new NotImplementedException();
    }

    public class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => throw new NotImplementedException();
        public void StopCoroutine(Coroutine routine) => throw new NotImplementedException();
        public void StopCoroutine(IEnumerator routine) => throw new NotImplementedException();
        public void StopAllCoroutines() => throw new NotImplementedException();
        public void Invoke(string method, float time) => throw new NotImplementedException();
        public void InvokeRepeating(string method, float time, float repeatRate) => throw new NotImplementedException();
        public void CancelInvoke() => throw new NotImplementedException();
        public void CancelInvoke(string method) => throw new NotImplementedException();
        public bool IsInvoking(string method) => throw new NotImplementedException();
        public static void print(object message) => throw new NotImplementedException();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => throw new NotImplementedException();
        public static ScriptableObject CreateInstance(Type t) => throw new NotImplementedException();
    }

    public class Transform : Component, IEnumerable
    {
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Quaternion rotation { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 eulerAngles { get; set; }
        public Vector3 localEulerAngles { get; set; }
        public Vector3 localScale { get; set; }
        public Vector3 lossyScale => throw new NotImplementedException();
        public Vector3 forward { get; set; }
        public Vector3 right { get; set; }
        public Vector3 up { get; set; }
        public Transform parent { get; set; }
        public Transform root => throw new NotImplementedException();
        public int childCount => throw new NotImplementedException();
        public Transform GetChild(int index) => throw new NotImplementedException();
        public Transform Find(string path) => throw new NotImplementedException();
        public void SetParent(Transform p) => throw new NotImplementedException();
        public void SetParent(Transform p, bool worldPositionStays) => throw new NotImplementedException();
        public int GetSiblingIndex() => throw new NotImplementedException();
        public void SetSiblingIndex(int i) => throw new NotImplementedException();
        public void SetAsFirstSibling() => throw new NotImplementedException();
        public void SetAsLastSibling() => throw new NotImplementedException();
        public bool IsChildOf(Transform p) => throw new NotImplementedException();
        public void SetPositionAndRotation(Vector3 p, Quaternion r) => throw new NotImplementedException();
        public void LookAt(Transform t) => throw new NotImplementedException();
        public void LookAt(Vector3 worldPosition) => throw new NotImplementedException();
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) => throw new NotImplementedException();
        public void Rotate(Vector3 euler) => throw new NotImplementedException();
        public void Rotate(float x, float y, float z) => throw new NotImplementedException();
        public void Translate(Vector3 t) => throw new NotImplementedException();
        public Vector3 TransformPoint(Vector3 p) => throw new NotImplementedException();
        public Vector3 InverseTransformPoint(Vector3 p) => throw new NotImplementedException();
        public Vector3 TransformDirection(Vector3 d) => throw new NotImplementedException();
        public Vector3 InverseTransformDirection(Vector3 d) => throw new NotImplementedException();
        public Vector3 TransformVector(Vector3 d) => throw new NotImplementedException();
        public IEnumerator GetEnumerator() => throw new NotImplementedException();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Rect rect => throw new NotImplementedException();
    }

    public static class Time
    {
        public static float time => throw new NotImplementedException();
        public static float deltaTime => throw new NotImplementedException();
        public static float unscaledTime => throw new NotImplementedException();
        public static float unscaledDeltaTime => throw new NotImplementedException();
        public static float realtimeSinceStartup => throw new NotImplementedException();
        public static int frameCount => throw new NotImplementedException();
        public static float timeScale { get; set; }
        public static float fixedDeltaTime { get; set; }
    }

    [Serializable]
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class PropertyAttribute : Attribute { }
}
