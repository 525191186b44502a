/*
 * Saves and restores selected properties of a Material, wrapped in JallaTraMaterial so the
 * serializer is bound to that wrapper type. Write stores the shader name, then a section count.
 * Three counted sections follow: textures with offset and scale, then colors, then floats, each
 * limited to a fixed list of names the material actually has. Read creates a material, reassigns
 * the shader by the stored name and replays the sections in order, setting each named property.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JallaTra{

    /// <summary>
    /// Wrapper giving the serializer a distinct type to register for instead of Material directly.
    /// </summary>
    public class JallaTraMaterial
    {
        public Material material;
        public JallaTraMaterial(){}
        public JallaTraMaterial(Material _material)
        {
            this.material = _material;
        }
    }


    public class EasySaveLoadMaterial : ES2Type
    {
        public EasySaveLoadMaterial() : base(typeof(JallaTraMaterial)) { }

        public override object Read(ES2Reader reader)
        {
            // Starts from a Diffuse-shader material; the stored shader name replaces it in the
            // overload below.
            var defaultMaterial = new Material(Shader.Find("Diffuse"));
            var jallaTraMaterial = new JallaTraMaterial(defaultMaterial);
            Read(reader, defaultMaterial);
            return jallaTraMaterial;
        }

        public override void Read(ES2Reader reader, object obj)
        {
            // Expects the Material itself, not the wrapper, as the one-argument Read passes.
            var material = (Material)obj;
            //读取着色器名并且把着色器分配到材质
            material.shader = Shader.Find(reader.reader.ReadString());

            // Sections are identified by position: index 0 textures, 1 colors, 2 floats. Reading
            // stops at index 3, so a count above 3 ignores the rest, and a count of 3, as Write
            // stores, reads all three.
            var typeCount = reader.reader.ReadByte();
            for (int i = 0; i < typeCount; i++)
            {
                switch (i)
                {
                    case 0:
                        var textureCount = reader.reader.ReadInt32();
                        for (int j = 0; j < textureCount; j++)
                        {
                            // Each entry is name, texture, offset, scale, matching the order Write
                            // uses.
                            var name = reader.reader.ReadString();
                            material.SetTexture(name, reader.Read<Texture2D>());
                            material.SetTextureOffset(name, reader.Read<Vector2>());
                            material.SetTextureScale(name, reader.Read<Vector2>());
                        }
                        break;
                    case 1:
                        var colorCount = reader.reader.ReadInt32();
                        for (int j = 0; j < colorCount; j++)
                        {
                            var name = reader.reader.ReadString();
                            material.SetColor(name, reader.Read<Color>());
                        }
                        break;
                    case 2:
                        var floatCount = reader.reader.ReadInt32();
                        for (int j = 0; j < floatCount; j++)
                        {
                            var name = reader.reader.ReadString();
                            material.SetFloat(name, reader.Read<float>());
                        }
                        break;
                    default:
                        return;
                }
            }


        }

        public override void Write(object data, ES2Writer writer)
        {
            var jallaTraMaterial =(JallaTraMaterial) data;
            var m = jallaTraMaterial.material;
            //写入着色器名。
            writer.Write(m.shader.name);

            // Only these names are saved; any other property of the shader keeps its default after
            // loading.
            var texturePropertyNames = new string[]{
            "_BumpMap",
            "_DetailAlbedoMap",
            "_DetailMask",
            "_DetailNormalMap",
            "_EmissionMap",
            "_MainTex",
            "_MetallicGlossMap",
            "_OcclusionMap",
            "_ParallaxMap"
            };
            // Names and values are kept in parallel lists so index i of each refers to the same
            // property.
            var existTexturePropertyNames = new List<string>();
            var existTextures = new List<Texture2D>();
            for (int i = 0; i < texturePropertyNames.Length; i++)
            {
                if (m.HasProperty(texturePropertyNames[i]))
                {
                    // The as-cast turns textures that are not Texture2D into null, so they are
                    // skipped along with empty slots and the count includes only 2D textures.
                    var tex = m.GetTexture(texturePropertyNames[i]) as Texture2D;
                    if (tex != null)
                    {
                        existTexturePropertyNames.Add(texturePropertyNames[i]);
                        existTextures.Add(tex);
                    }
                }
            }
            // Three sections follow, matching the indices Read's switch handles.
            writer.Write<byte>(3);

            writer.Write<int>(existTextures.Count);
            for (int i = 0; i < existTextures.Count; i++)
            {
                writer.Write(existTexturePropertyNames[i]);
                writer.Write(existTextures[i]);
                writer.Write(m.GetTextureOffset(existTexturePropertyNames[i]));
                writer.Write(m.GetTextureScale(existTexturePropertyNames[i]));
            }


            var colorPropertyNames = new string[] { "_Color", "_EmissionColor" };
            var existColorPropertyNames = new List<string>();
            var existColors = new List<Color>();
            for (int i = 0; i < colorPropertyNames.Length; i++)
            {
                if (m.HasProperty(colorPropertyNames[i]))
                {
                    // Colors need no null check; every listed property the shader has is written,
                    // e.g. a material with _Color but no _EmissionColor writes a count of 1.
                    existColorPropertyNames.Add(colorPropertyNames[i]);
                    existColors.Add(m.GetColor(colorPropertyNames[i]));
                }
            }
            writer.Write<int>(existColors.Count);
            for (int i = 0; i < existColors.Count; i++)
            {
                writer.Write(existColorPropertyNames[i]);
                writer.Write(existColors[i]);
            }


            var floatPropertyNames = new string[] {
            "_BumpScale",
            "_Cutoff",
            "_DetailNormalMapScale",
            "_DstBlend",
            "_GlossMapScale",
            "_Glossiness",
            "_GlossyReflections",
            "_Metallic",
            "_Mode",
            "_OcclusionStrength",
            "_Parallax",
            "_SmoothnessTextureChannel",
            "_SpecularHighlights",
            "_SrcBlend",
            "_UVSec",
            "_ZWrite"
        };

            var existFloatPropertyNames = new List<string>();
            var existFloats = new List<float>();
            for (int i = 0; i < floatPropertyNames.Length; i++)
            {
                if (m.HasProperty(floatPropertyNames[i]))
                {
                    // Same pattern as colors: count first, then name and value pairs in list
                    // order.
                    existFloatPropertyNames.Add(floatPropertyNames[i]);
                    existFloats.Add(m.GetFloat(floatPropertyNames[i]));
                }
            }
            writer.Write<int>(existFloats.Count);
            for (int i = 0; i < existFloats.Count; i++)
            {
                writer.Write(existFloatPropertyNames[i]);
                writer.Write(existFloats[i]);
            }
        }
    }
}
