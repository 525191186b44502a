// Stand-in for Easy Save 2: ES2Type and a binary ES2Reader/ES2Writer for the value types the app saves.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public abstract class ES2Type
{
    public readonly Type type;

    protected ES2Type(Type type)
    {
        this.type = type;
    }

    public abstract object Read(ES2Reader reader);

    public virtual void Read(ES2Reader reader, object obj)
    {
        throw new NotSupportedException("cannot read into an existing " + type);
    }

    public abstract void Write(object data, ES2Writer writer);
}

public class ES2Writer : IDisposable
{
    private readonly BinaryWriter writer;

    public ES2Writer(Stream stream)
    {
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
    }

    public void Write<T>(T param)
    {
        // Textures (also a null one) are written as width, height and pixels; width -1 stands for null.
        if (typeof(Texture).IsAssignableFrom(typeof(T)))
        {
            var tex = (Texture2D)(object)param;
            if (tex == null) { writer.Write(-1); return; }
            writer.Write(tex.width);
            writer.Write(tex.height);
            foreach (var p in tex.GetPixels32())
            {
                writer.Write(p.r); writer.Write(p.g); writer.Write(p.b); writer.Write(p.a);
            }
            return;
        }
        switch (param)
        {
            case bool v: writer.Write(v); break;
            case byte v: writer.Write(v); break;
            case int v: writer.Write(v); break;
            case float v: writer.Write(v); break;
            case string v: writer.Write(v); break;
            case Color v: writer.Write(v.r); writer.Write(v.g); writer.Write(v.b); writer.Write(v.a); break;
            case Vector2 v: writer.Write(v.x); writer.Write(v.y); break;
            // Only bool, byte, int, float, string, Color, Vector2 and textures are handled here,
            // and any other type throws NotSupportedException, whereas Easy Save 2 also writes
            // types such as Vector3, Quaternion and arrays.
            default: throw new NotSupportedException("ES2Writer cannot write " + typeof(T));
        }
    }

    public void Dispose()
    {
        writer.Dispose();
    }
}

public class ES2Reader
{
    public BinaryReader reader;

    public ES2Reader(Stream stream)
    {
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    public T Read<T>()
    {
        var t = typeof(T);
        object v;
        if (typeof(Texture).IsAssignableFrom(t)) v = ReadTexture();
        else if (t == typeof(bool)) v = reader.ReadBoolean();
        else if (t == typeof(byte)) v = reader.ReadByte();
        else if (t == typeof(int)) v = reader.ReadInt32();
        else if (t == typeof(float)) v = reader.ReadSingle();
        else if (t == typeof(string)) v = reader.ReadString();
        else if (t == typeof(Color)) v = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        else if (t == typeof(Vector2)) v = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        else throw new NotSupportedException("ES2Reader cannot read " + t);
        return (T)v;
    }

    private Texture2D ReadTexture()
    {
        var width = reader.ReadInt32();
        if (width < 0) return null;
        var height = reader.ReadInt32();
        var pixels = new Color32[width * height];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
        var tex = new Texture2D(width, height);
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }
}
