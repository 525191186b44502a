/*
 * Rebuilds a legacy AnimationClip from JSON text. JsonUtility fills the nested serializable
 * classes. Each entry becomes one curve, bound to a child path, a component type found by its
 * name, and a property. Each stored key becomes a Keyframe with its time, value and tangents.
 * GetIdFromJson reads only the id, and setAnimationState sets the time and speed of a named state
 * on an Animation.
 */
using System.IO.Compression;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
public class AnimationTransfer : MonoBehaviour
{

    /// <summary>
    /// One curve binding: the child path, the component type's name, the animated property and the
    /// curve. Field names must match the JSON keys, because JsonUtility maps them by name.
    /// </summary>
    [Serializable]
    private class _AnimationClipCurveData
    {
        public _AnimationCurveData curve;
        public string path;
        public string propertyName;
        public string type;

        public _AnimationClipCurveData()
        {
        }

        /// <summary>
        /// Resolves a type name in three steps and returns the first match: Type.GetType, then the
        /// assembly named by the text before the first dot, then each assembly the executing
        /// assembly references. Example: "UnityEngine.Transform" tries assembly "UnityEngine".
        /// Returns null if no step finds it.
        /// </summary>
        public Type GetType(string TypeName)
        {
            Type type = Type.GetType(TypeName);
            if (type != null)
                return type;
            if (TypeName.Contains("."))
            {
                string assemblyName = TypeName.Substring(0, TypeName.IndexOf('.'));
                try
                {
                    type = Assembly.Load(assemblyName).GetType(TypeName);
                }
                catch (System.IO.FileNotFoundException)
                {
                    // No assembly has that name, as with "Vuforia.VuforiaBehaviour".
                }
                if (type != null)
                    return type;
            }
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            AssemblyName[] referencedAssemblies = currentAssembly.GetReferencedAssemblies();
            foreach (AssemblyName assemblyName in referencedAssemblies)
            {
                Assembly assembly = Assembly.Load(assemblyName);
                if (assembly != null)
                {
                    type = assembly.GetType(TypeName);
                    if (type != null)
                        return type;
                }
            }
            return null;
        }
    }


    [Serializable]
    private class _AnimationCurveData
    {
        public WrapMode postWrapMode;
        public WrapMode preWrapMode;
        public List<_KeyframeData> keys = new List<_KeyframeData>();

        public _AnimationCurveData()
        {
        }

        /// <summary>
        /// Builds a new curve by adding the stored keys in list order, then applies both wrap
        /// modes.
        /// </summary>
        public AnimationCurve GetAnimationCurve()
        {
            AnimationCurve curve = new AnimationCurve();
            foreach (_KeyframeData keyframeData in keys)
            {
                curve.AddKey(keyframeData.GetKeyframe());
            }

            curve.postWrapMode = postWrapMode;
            curve.preWrapMode = preWrapMode;
            return curve;
        }
    }

    [Serializable]
    private class _KeyframeData
    {
        public float inTangent;
        public float outTangent;

        public float time;
        public float value;

        public _KeyframeData()
        {
        }

        public Keyframe GetKeyframe()
        {
            return new Keyframe(time, value, inTangent, outTangent);
        }
    }

    [Serializable]
    private class AnimationData
    {
        public List<_AnimationClipCurveData> animationClipCurveDatas = new List<_AnimationClipCurveData>();
        public string version;
        public string id;
    }
    /// <summary>
    /// 从JSON数据读取动画AnimationClip
    /// </summary>
    /// <param name="jsonStr">JSON动画字符串</param>
    /// <returns></returns>
    public AnimationClip GetClipFromJson(string jsonStr)
    {
        AnimationData animationData = JsonUtility.FromJson<AnimationData>(jsonStr);

        if (animationData == null)
            return null;


        AnimationClip animationClip = new AnimationClip();
        // SetCurve on a clip created at runtime needs the clip to be legacy, so it is played by
        // the Animation component.
        animationClip.legacy = true;

        foreach (_AnimationClipCurveData acData in animationData.animationClipCurveDatas)
            animationClip.SetCurve(acData.path, acData.GetType(acData.type), acData.propertyName,
                acData.curve.GetAnimationCurve());

        if (animationClip == null)
            return null;
        return animationClip;
    }

    /// <summary>
    /// 获取对应的字段的名字（可用来区分不同的物体）
    /// </summary>
    /// <param name="jsonStr"></param>
    /// <returns></returns>
    public string GetIdFromJson(string jsonStr)
    {
        AnimationData animationData = JsonUtility.FromJson<AnimationData>(jsonStr);

        if (animationData == null)
            return null;

        return animationData.id;
    }

    /// <summary>
    /// Sets the playback time in seconds and the speed multiplier of the state called name, then
    /// returns the same Animation. name must be a state of that Animation, because the indexer
    /// yields null otherwise.
    /// </summary>
    public Animation setAnimationState(Animation animation,string name,float time,float speed)
    {
        animation[name].time = time;    
        animation[name].speed=speed;    

        return animation;
    }
}
