/*
 * Stores a generated map's world bounds, padding and recorded track points as an asset. It maps a
 * world position to 0–1 map coordinates using the same padding that TrackMapGenerator used to draw
 * the image, so markers line up with the drawn line.
 */
using UnityEngine;

[CreateAssetMenu(
    fileName = "GarleZa_TrackData",
    menuName = "GarleZa/Track Map Data"
)]
public class TrackMapData : ScriptableObject
{
    [Header("WORLD BOUNDS")]
    public float minX;
    public float maxX;

    public float minZ;
    public float maxZ;

    [Header("MAP SETTINGS")]
    public int mapResolution;
    public float mapPadding;

    [Header("RECORDED TRACK")]
    public Vector3[] recordedPoints;

    public Vector2 WorldToNormalized(
        Vector3 worldPosition
    )
    {
        // Height axis is ignored
        float normalizedX = Mathf.InverseLerp(
            minX,
            maxX,
            worldPosition.x
        );

        // InverseLerp clamps, so positions outside the bounds sit on the padded edge; with a
        // padding of 0.08, minX gives 0.08, the midpoint 0.5 and maxX 0.92.
        float normalizedY = Mathf.InverseLerp(
            minZ,
            maxZ,
            worldPosition.z
        );

        // Apply borders
        normalizedX = Mathf.Lerp(
            mapPadding,
            1f - mapPadding,
            normalizedX
        );

        normalizedY = Mathf.Lerp(
            mapPadding,
            1f - mapPadding,
            normalizedY
        );

        return new Vector2(
            normalizedX,
            normalizedY
        );
    }
}
