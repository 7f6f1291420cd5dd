/*
 * Serializable plain data for one selectable car: text fields for its name, scene and specs, plus
 * a preview object and its layer.
 */
using UnityEngine;

[System.Serializable]
public class GarleZaCarSelectionOption
{
    public string displayName;

    public string sceneName;

    public string racingClass;

    public string engine;

    public string displacement;

    public string drivetrain;

    public string power;

    public string torque;

    public string dimensions;

    public string weight;

    public string aspiration;

    public GameObject previewRoot;

    /// <summary>
    /// Range keeps the Inspector value within Unity's 32 layers (0 to 31).
    /// </summary>
    [Range(0, 31)]
    public int previewLayer = 28;
}
