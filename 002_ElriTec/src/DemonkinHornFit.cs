using UnityEngine;

/// <summary>
/// Per-prefab fitting data for horn wearables, with separate male and female poses.
/// </summary>
public sealed class DemonkinHornFit : MonoBehaviour
{
    /// <summary>
    /// These fields give the left horn only. The female defaults sit slightly closer to the centre
    /// and lower, at 0.18 scale against 0.20.
    /// </summary>
    [Tooltip("Local pose of the left horn on a male head. The right horn mirrors it.")]
    public Vector3 malePosition = new Vector3(-0.032f, 0.132f, -0.084f);
    public Vector3 maleEuler = new Vector3(-8f, 6f, 22f);
    public float maleScale = 0.20f;
    public Vector3 femalePosition = new Vector3(-0.030f, 0.126f, -0.090f);
    public Vector3 femaleEuler = new Vector3(-8f, 6f, 22f);
    public float femaleScale = 0.18f;
}
