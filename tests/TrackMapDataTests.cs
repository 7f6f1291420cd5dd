/*
 * Checks that WorldToNormalized maps x and z into padded map coordinates and ignores y. For
 * example, x 50 in 0–100 gives 0.08 + 0.5 × 0.84 = 0.5. The assembly attribute turns off xUnit's
 * parallel runs, as tests share engine state.
 */
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TrackMapDataTests
{
    [Fact]
    public void WorldToNormalizedPadsTheBoundsAndIgnoresHeight()
    {
        var data = ScriptableObject.CreateInstance<TrackMapData>();
        data.minX = 0f;
        data.maxX = 100f;
        data.minZ = -50f;
        data.maxZ = 50f;
        data.mapPadding = 0.08f;

        Vector2 middle = data.WorldToNormalized(new Vector3(50f, 30f, 0f));
        Vector2 minimum = data.WorldToNormalized(new Vector3(0f, -7f, -50f));

        Assert.Equal(0.5f, middle.x, 5);
        Assert.Equal(0.5f, middle.y, 5);
        Assert.Equal(0.08f, minimum.x, 5);
        Assert.Equal(0.08f, minimum.y, 5);
    }
}
