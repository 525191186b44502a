using System.Collections.Generic;
using UnityEngine;

namespace JallaTra
{
    /// <summary>
    /// Holds the project's animations as JSON texts and builds their clips on the scene objects.
    /// Pool threads add texts while a project loads, so the list is used under a lock.
    /// </summary>
    public class AnimationManager : Singleton<AnimationManager>
    {
        private readonly List<string> animations = new List<string>();

        public string[] Animations
        {
            get { lock (animations) return animations.ToArray(); }
        }

        /// <summary>
        /// Adds an animation to the project.
        /// </summary>
        public void Add(string json)
        {
            lock (animations)
                animations.Add(json);
        }

        /// <summary>
        /// A new or loaded project starts without the old project's animations.
        /// </summary>
        void Start()
        {
            Singleton<StudioDataManager>.Instance.ClearingProject.AddListener(() =>
            {
                lock (animations)
                    animations.Clear();
            });
        }

        /// <summary>
        /// Adds each animation's clip, under its id, to the Animation of the scene objects named by
        /// that id. An Animation is added where an object has none.
        /// </summary>
        public void InstantiateAnimations()
        {
            var transfer = FindObjectOfType<AnimationTransfer>();
            foreach (var json in Animations)
            {
                var id = transfer.GetIdFromJson(json);
                foreach (var obj in Singleton<SceneObjectsManager>.Instance.Objects)
                {
                    if (obj.name != id)
                        continue;
                    var animation = obj.GetComponent<Animation>();
                    if (animation == null)
                        animation = obj.gameObject.AddComponent<Animation>();
                    animation.AddClip(transfer.GetClipFromJson(json), id);
                }
            }
        }
    }
}
