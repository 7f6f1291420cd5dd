/*
 * Tests for the track tools. The race line maker records a lap and writes a JSON asset, and the
 * track map generator draws a PNG with its data asset when recording stops. The wheel collider
 * generator builds colliders from the wheel meshes and removes them. Tests that write files first
 * call Project, which moves the current directory into a fresh temporary folder so the relative
 * Folder paths land there. Asset parses a saved asset as JSON, and Png decodes the map into rows
 * of pixels for spot checks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using StandIn;
using UnityEngine;
using Xunit;
using static Harness;

public class RecorderTests
{
    /// <summary>
    /// A path relative to the current directory, which Project sets.
    /// </summary>
    const string Folder = "Assets/GeneratedTrackMap/";

    // The editor's project folder: each test writes its assets into a fresh one.
    static void Project()
    {
        string dir = Path.Combine(Path.GetTempPath(), "garleza-project-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // This changes the whole process's current directory, so it stays in effect for any later
        // test run in the same process.
        Directory.SetCurrentDirectory(dir);
    }

    static JsonElement Asset(string file) => JsonDocument.Parse(File.ReadAllText(Folder + file)).RootElement;

    [Fact]
    public void RaceLineIsRecordedOverAFullLapAndReset()
    {
        Project();
        // Before the first frame the maker is pointed at the AI car, which drives itself, so the
        // lap is recorded without player input.
        Boot(beforeFirstFrame: () => Get<RaceLineMaker>("Race Line Maker").playerCar = Object("AI Car 01").transform);
        StartRace();
        Do("press R");
        // A 42 s run has to cover a full lap and the save.
        Host.Run(42f);

        Assert.Contains(Host.Log, l => l.Contains("LAP COMPLETED"));
        Assert.Contains(Host.Log, l => l.Contains("RACE LINE DATA SAVED!") && l.Contains(Folder + "GarleZa_RaceLineData.asset"));
        JsonElement data = Asset("GarleZa_RaceLineData.asset");
        Assert.Equal("Nurburgring GP", data.GetProperty("trackName").GetString());
        Assert.True(data.GetProperty("recordedLapTime").GetSingle() >= 30f);
        float lap = data.GetProperty("totalLapDistance").GetSingle();
        // The saved lap is between 650 and 850 long, and the last point's distance matches that
        // total at one decimal.
        Assert.InRange(lap, 650f, 850f);
        JsonElement[] points = data.GetProperty("points").EnumerateArray().ToArray();
        Assert.True(points.Length > 20);
        JsonElement last = points[^1];
        Assert.Equal(lap, last.GetProperty("distanceFromStart").GetSingle(), 1);
        Assert.True(last.GetProperty("timeFromStart").GetSingle() > 30f);
        // The middle point must be above 20 km/h, and the second point's forward x must round to
        // ±1, so the line leaves the start along the x axis.
        Assert.True(points[points.Length / 2].GetProperty("speedKmh").GetSingle() > 20f);
        Assert.Equal(1f, Math.Abs(points[1].GetProperty("forward").GetProperty("x").GetSingle()), 1);

        // A reset mid-recording stops it: the next R starts afresh instead of stopping and saving.
        Do("press R", "run 2", "click Race Line Reset Button", "press R");
        Assert.True(Logged("RACE LINE RECORDING RESET."));
        Assert.DoesNotContain("RACE LINE RECORDING STOPPED.", Host.Log);
        // There are three starts: the first R, the R after the 2 s run, and the R after the reset.
        Assert.Equal(3, Host.Log.Count(l => l.Contains("RACE LINE RECORDING STARTED")));

        // A fresh boot with no track assigned makes R log the error instead of starting.
        Boot(beforeFirstFrame: () => Get<RaceLineMaker>("Race Line Maker").track = null);
        Do("press R");
        Assert.True(Logged("ERROR: RaceLineMaker: Track is not assigned!"));
    }

    [Fact]
    public void TrackMapIsDrawnAndSavedWhenRecordingStops()
    {
        Project();
        Boot();
        StartRace();
        Host.Run(4.1f);
        Host.Hold(KeyCode.W);
        // W stays held from Host.Hold through both R presses, so the car moves during the 6 s of
        // recording.
        Do("press R", "run 6", "press R");
        Host.Release(KeyCode.W);

        Assert.True(Logged("RACE LINE RECORDING STOPPED."));
        Assert.True(File.Exists(Folder + "GarleZa_RaceLineData.asset"));
        // Stopping writes the race line asset and the map, and the log gives the map's two paths
        // on separate lines.
        Assert.True(Logged("TRACK MAP SAVED!\nMap: " + Folder + "GarleZa_GeneratedTrackMap.png\nData: " + Folder + "GarleZa_TrackData.asset"));
        var recorder = Get<TrackMapGenerator>("Track Map Generator");
        JsonElement data = Asset("GarleZa_TrackData.asset");
        Assert.Equal(1024, data.GetProperty("mapResolution").GetInt32());
        Assert.Equal(0.08f, data.GetProperty("mapPadding").GetSingle());
        Assert.Equal(recorder.recordedPoints.Count, data.GetProperty("recordedPoints").GetArrayLength());
        // minX is stored as exactly the smallest recorded x, and the x span is wider than 20.
        Assert.Equal(recorder.recordedPoints.Min(p => p.x), data.GetProperty("minX").GetSingle());
        Assert.True(data.GetProperty("maxX").GetSingle() > data.GetProperty("minX").GetSingle() + 20f);

        Color32[,] png = Png(File.ReadAllBytes(Folder + "GarleZa_GeneratedTrackMap.png"));
        Assert.Equal(1024, png.GetLength(0));
        Assert.Equal(1024, png.GetLength(1));
        // Pixels off the path are transparent, as the corner shows.
        Assert.Equal(0, png[0, 0].a);
        // The path runs along +x at the middle of the z range: a row half way down the image.
        Color32 start = png[512, 82];
        // Column 82 matches a padding of 0.08 on 1024, since 81.92 rounds to 82, and 941 is its
        // mirror, 1023 − 82. The start pixel is opaque and fully red.
        Assert.True(start.r == 255 && start.a == 255);
        Assert.Equal(255, png[512, 941].a);
        Assert.Equal(0, png[300, 500].a);

        Do("call Track Map Generator ResetRecording", "call Track Map Generator GenerateTrackMap");
        // After ResetRecording no points are left, so generating again logs the error.
        Assert.True(Logged("ERROR: Not enough recorded points!"));
    }

    [Fact]
    public void WheelCollidersAreGeneratedFromTheWheelMeshesAndDeleted()
    {
        Boot();
        Transform car = Object("Player Car").transform;
        Do("call Player Car GenerateWheelColliders");
        // One step after the call, the log reports all four colliders.
        Host.Step();
        Assert.True(Logged("[AutoWheelColliderGenerator] Successfully generated 4 WheelColliders."));
        Transform parent = car.Find("WheelColliders");
        // The colliders sit under a WheelColliders child in the order FL, FR, RL, RR.
        Assert.Equal(new[] { "WheelCollider_FL", "WheelCollider_FR", "WheelCollider_RL", "WheelCollider_RR" }, Enumerable.Range(0, parent.childCount).Select(i => parent.GetChild(i).name));
        WheelCollider fl = parent.Find("WheelCollider_FL").GetComponent<WheelCollider>();
        // The front-left radius is 0.34 to three decimals, and its centre lies within 0.001 of the
        // Wheel FL mesh.
        Assert.Equal(0.34f, fl.radius, 3);
        Assert.True(Vector3.Distance(fl.transform.position, car.Find("Wheel FL").position) < 0.001f);
        // Run again on a yawed car, the wheels are measured along the car's axes.
        car.rotation = Quaternion.Euler(0f, 30f, 0f);
        Do("call Player Car GenerateWheelColliders");
        Host.Step();
        // Rotating the car 30 degrees about y leaves the measured radius unchanged.
        Assert.Equal(0.34f, parent.Find("WheelCollider_FL").GetComponent<WheelCollider>().radius, 3);

        Do("call Player Car DeleteGeneratedWheelColliders");
        // The step lets the removal take effect before Find looks for the child.
        Host.Step();
        Assert.Null(car.Find("WheelColliders"));

        Get<AutoWheelColliderGenerator>("Player Car").rearRightWheel = null;
        Do("call Player Car GenerateWheelColliders");
        // With a wheel missing, no collider parent is created. Clearing the car root as well then
        // gives the car root error, even with the wheel still missing.
        Assert.True(Logged("ERROR: [AutoWheelColliderGenerator] All four wheel meshes must be assigned."));
        Assert.Null(car.Find("WheelColliders"));
        Get<AutoWheelColliderGenerator>("Player Car").carRoot = null;
        Do("call Player Car GenerateWheelColliders");
        Assert.True(Logged("ERROR: [AutoWheelColliderGenerator] Car Root is not assigned."));
    }

    // Reads an 8-bit RGBA PNG whose rows are unfiltered, into [row from the top, column].
    static Color32[,] Png(byte[] file)
    {
        // The eight-byte PNG signature.
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, file.Take(8));
        // Width and height are big-endian at bytes 16 to 23. They sit inside the IHDR chunk, after
        // the 8 signature bytes and the chunk's 4-byte length and 4-byte type.
        int width = (file[16] << 24) | (file[17] << 16) | (file[18] << 8) | file[19];
        int height = (file[20] << 24) | (file[21] << 16) | (file[22] << 8) | file[23];
        // The 8 signature bytes plus the 25-byte IHDR chunk (length, type, 13 data bytes and CRC)
        // put the next chunk at 33. Only that one chunk is read, so the image data must be a
        // single IDAT at that spot.
        int idat = 33;
        int length = (file[idat] << 24) | (file[idat + 1] << 16) | (file[idat + 2] << 8) | file[idat + 3];
        var raw = new MemoryStream();
        // The data begins 8 bytes into the chunk, after its length and type, and is read as one
        // zlib stream.
        using (var z = new ZLibStream(new MemoryStream(file, idat + 8, length), CompressionMode.Decompress))
            z.CopyTo(raw);
        byte[] bytes = raw.ToArray();
        var pixels = new Color32[height, width];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Each row is one filter byte followed by four bytes per pixel. At a width of 1024
                // a row is 4097 bytes and pixel x starts at byte 1 + 4x, and the skipped filter
                // byte is why the rows must be unfiltered.
                int i = y * (width * 4 + 1) + 1 + x * 4;
                pixels[y, x] = new Color32(bytes[i], bytes[i + 1], bytes[i + 2], bytes[i + 3]);
            }
        return pixels;
    }
}
