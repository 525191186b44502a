/*
 * Saves and loads a Light's settings as a fixed sequence of values through ES2Writer and
 * ES2Reader. Write and the two-argument Read must touch the fields in the same order and types,
 * since nothing in the stream labels them. The one-argument Read builds a new GameObject with a
 * Light and fills it through the other overload.
 */
using UnityEngine;

namespace JallaTra
{
    public class EasySaveLoadLight : ES2Type
    {
        public EasySaveLoadLight() : base(typeof(Light)) { }

        /// <summary>
        /// Returns the Light component, on a new GameObject.
        /// </summary>
        public override object Read(ES2Reader reader)
        {
            var light = new GameObject();
            var lightComponent = light.AddComponent<Light>();
            Read(reader, lightComponent);
            return lightComponent;
        }

        public override void Read(ES2Reader reader, object obj)
        {
            // The object must already be a Light; the cast throws otherwise.
            var light = (Light)obj;

            // This first bool only keeps the stream aligned with the false that Write puts first;
            // its value is not used.
            var isCookieNull = reader.Read<bool>();
            light.bounceIntensity = reader.Read<float>();
            light.color = reader.Read<Color>();
            light.colorTemperature = reader.Read<float>();
            // The cookie texture is present in the stream only when this flag is true, matching
            // the conditional write.
            var not_cookie_null = reader.Read<bool>();

            if (not_cookie_null) light.cookie = reader.Read<Texture>();

            light.cookieSize = reader.Read<float>();

            light.cullingMask = reader.Read<int>();

            light.intensity = reader.Read<float>();
            light.range = reader.Read<float>();

            // Enums travel as ints, e.g. a LightType is written as its integer value and cast back
            // here.
            light.renderMode = (LightRenderMode)reader.Read<int>();
            light.shadowBias = reader.Read<float>();
            light.shadowCustomResolution = reader.Read<int>();
            light.shadowNearPlane = reader.Read<float>();
            light.shadowNormalBias = reader.Read<float>();
            light.shadowResolution = (UnityEngine.Rendering.LightShadowResolution)reader.Read<int>();
            light.shadows = (LightShadows)reader.Read<int>();
            light.shadowStrength = reader.Read<float>();
            light.spotAngle = reader.Read<float>();
            light.type = (LightType)reader.Read<int>();
        }

        public override void Write(object data, ES2Writer writer)
        {
            var light = (Light)data;

            // Written unconditionally so the leading bool slot always exists for Read to consume.
            writer.Write(false);
            writer.Write(light.bounceIntensity);
            writer.Write(light.color);
            writer.Write(light.colorTemperature);
            var not_cookie_null = light.cookie != null;
            writer.Write(not_cookie_null);
            if (not_cookie_null) writer.Write(light.cookie);
            writer.Write(light.cookieSize);
            writer.Write(light.cullingMask);
            writer.Write(light.intensity);
            writer.Write(light.range);
            writer.Write((int)light.renderMode);
            writer.Write(light.shadowBias);
            writer.Write(light.shadowCustomResolution);
            writer.Write(light.shadowNearPlane);
            writer.Write(light.shadowNormalBias);
            writer.Write((int)light.shadowResolution);
            writer.Write((int)light.shadows);
            writer.Write(light.shadowStrength);
            writer.Write(light.spotAngle);
            writer.Write((int)light.type);
        }
    }
}
