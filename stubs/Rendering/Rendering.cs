// Stand-in for Unity's render pipeline core and URP (not Unity's code): volumes, profiles and
// parameters keep the values the game sets; the pipeline records the upscaler it is given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class ScalableBufferManager
    {
        public static float widthScaleFactor { get; private set; } = 1f;

        /// <summary>
        /// Only the width is kept here, and heightScale is ignored with no height factor to read
        /// back, whereas Unity stores both scales as widthScaleFactor and heightScaleFactor.
        /// </summary>
        public static void ResizeBuffers(float widthScale, float heightScale) => widthScaleFactor = widthScale;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
    public enum ShadowCastingMode { Off, On }
    public enum ReflectionProbeMode { Baked, Realtime }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces }

    public abstract class RenderPipelineAsset : ScriptableObject { }
    public abstract class RenderPipeline { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        /// <summary>
        /// Always the default pipeline in this stub, whereas Unity gives the current quality
        /// level's pipeline when that level sets one and falls back to the default otherwise.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public static class RenderPipelineManager
    {
        public static RenderPipeline currentPipeline { get; internal set; }
    }

    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile profile { get; set; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            T component = CreateInstance<T>();
            if (overrides)
                foreach (VolumeParameter p in component.parameters)
                    p.overrideState = true;
            // A second Add of the same type appends another component, and TryGet then finds only
            // the first, whereas Unity's Add throws InvalidOperationException when the profile
            // already holds that type.
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.FirstOrDefault(c => c.GetType() == typeof(T)) as T;
            return component != null;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal IEnumerable<VolumeParameter> parameters => GetType()
            .GetFields(BindingFlags.Instance | BindingFlags.Public)
            .Select(f => f.GetValue(this)).OfType<VolumeParameter>();
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        T stored;
        public VolumeParameter(T value) { stored = value; }
        public virtual T value { get => stored; set => stored = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value) : base(value) { }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        readonly float min, max;
        public ClampedFloatParameter(float value, float min, float max) : base(value) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }

    public class MinFloatParameter : FloatParameter
    {
        readonly float min;
        public MinFloatParameter(float value, float min) : base(value) { this.min = min; }
        public override float value { get => base.value; set => base.value = Mathf.Max(value, min); }
    }

    public class ClampedIntParameter : VolumeParameter<int>
    {
        readonly int min, max;
        public ClampedIntParameter(int value, int min, int max) : base(value) { this.min = min; this.max = max; }
        public override int value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }

    public class MinIntParameter : VolumeParameter<int>
    {
        readonly int min;
        public MinIntParameter(int value, int min) : base(value) { this.min = min; }
        public override int value { get => base.value; set => base.value = Mathf.Max(value, min); }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value) : base(value) { }
    }

    public class EnumParameter<T> : VolumeParameter<T> where T : Enum
    {
        public EnumParameter(T value) : base(value) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Only None and SMAA exist in this stub, whereas URP also defines fast approximate and
    /// temporal antialiasing modes.
    /// </summary>
    public enum AntialiasingMode { None = 0, SubpixelMorphologicalAntiAliasing = 2 }
    public enum MotionBlurMode { CameraOnly }
    public enum MotionBlurQuality { Low, Medium, High }
    public enum TonemappingMode { None, Neutral, ACES }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public bool useSRPBatcher { get; set; }
        public int maxAdditionalLightsCount { get; set; } = 4;
        public VolumeProfile volumeProfile { get; set; }
    }

    public class UniversalRenderPipeline : RenderPipeline
    {
        public string upscaler { get; private set; }

        public bool SetUpscaler(string upscalerId)
        {
            upscaler = upscalerId;
            return true;
        }
    }

    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public class ScreenSpaceReflectionRendererFeature : ScriptableRendererFeature { }

    public class UniversalRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
        /// <summary>
        /// Does nothing in this stub, whereas Unity's SetDirty marks the renderer data invalid so
        /// its renderer is rebuilt with the changed features.
        /// </summary>
        public void SetDirty() { }
    }

    public class UniversalAdditionalCameraData : Component
    {
        public bool renderPostProcessing { get; set; } = true;
        public bool renderShadows { get; set; } = true;
        public AntialiasingMode antialiasing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public sealed class MotionBlur : VolumeComponent
    {
        public EnumParameter<MotionBlurMode> mode = new EnumParameter<MotionBlurMode>(MotionBlurMode.CameraOnly);
        public EnumParameter<MotionBlurQuality> quality = new EnumParameter<MotionBlurQuality>(MotionBlurQuality.Low);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter clamp = new ClampedFloatParameter(0.05f, 0f, 0.2f);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public EnumParameter<TonemappingMode> mode = new EnumParameter<TonemappingMode>(TonemappingMode.None);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter response = new ClampedFloatParameter(0.8f, 0f, 1f);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter tint = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class DepthOfField : VolumeComponent { }

    public sealed class ScreenSpaceReflectionVolumeSettings : VolumeComponent
    {
        public enum ReflectionMode { Disabled, ScreenSpace }
        public enum Resolution { Full, Downscaled }
        public enum UpscalingMethod { Bilinear, TemporalAccumulation }
        public enum MarchingMethod { Linear }
        public enum RoughReflectionsQuality { Disabled, FilterNoiseBasedOnSmoothness }

        public EnumParameter<ReflectionMode> mode = new EnumParameter<ReflectionMode>(ReflectionMode.ScreenSpace);
        public EnumParameter<Resolution> resolution = new EnumParameter<Resolution>(Resolution.Full);
        public EnumParameter<UpscalingMethod> upscalingMethod = new EnumParameter<UpscalingMethod>(UpscalingMethod.Bilinear);
        public EnumParameter<MarchingMethod> marchingMethod = new EnumParameter<MarchingMethod>(MarchingMethod.Linear);
        public MinIntParameter hitRefinementSteps = new MinIntParameter(4, 0);
        public MinFloatParameter maxRayLength = new MinFloatParameter(50f, 0f);
        public MinIntParameter maxRaySteps = new MinIntParameter(64, 1);
        public ClampedFloatParameter minimumSmoothness = new ClampedFloatParameter(0.3f, 0f, 1f);
        public ClampedFloatParameter smoothnessFadeStart = new ClampedFloatParameter(0.5f, 0f, 1f);
        public EnumParameter<RoughReflectionsQuality> roughnessFilter = new EnumParameter<RoughReflectionsQuality>(RoughReflectionsQuality.Disabled);
        public MinFloatParameter contactHardeningScale = new MinFloatParameter(1f, 0f);
        public BoolParameter reflectSky = new BoolParameter(true);
    }
}
