/*
 * Captures a single rendered frame of a target camera as a Texture2D and passes it to queued
 * callbacks. TakeImage queues a callback and, if no capture is running, builds a helper camera.
 * The helper is a child of the target, copies its settings and carries a
 * CameraImageReaderComponent. That component's OnRenderImage reads the frame and calls OnFinished,
 * which destroys the helper and hands the one texture to each callback queued at that point.
 * Instance is the most recently enabled reader; disabling it restores the reader that was current
 * before.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;

namespace JallaTra
{
    public class CameraImageReader : MonoBehaviour
    {
        static CameraImageReader instance;
        public static CameraImageReader Instance
        {
            get { return instance; }
        }
        [SerializeField]
        Camera targetCamera;
        Camera takeImageCamera;
        public Camera TargetCamera
        {
            get { return targetCamera; }
            set {
                targetCamera = value;
                // A running capture is destroyed and rebuilt from the new camera, so callbacks
                // already queued get that camera's image; a null camera only logs an error.
                if (takeImageCamera)
                {

                    Destroy(takeImageCamera.gameObject);
                    CreateTakeImageCamera();
                }
            }
        }
        void OnEnable()
        {
            // Remembering the previous instance lets OnDisable restore it, so nested enable and
            // disable pairs unwind in reverse order.
            lastReader = instance;
            instance = this;
        }
        void OnDisable()
        {
            instance = lastReader;
            lastReader = null;
        }
        CameraImageReader lastReader;
        List<System.Action<Texture2D>> callbacks = new List<System.Action<Texture2D>>();
        public void TakeImage(System.Action<Texture2D> callback)
        {
            callbacks.Add(callback);
            // Requests made while a helper camera exists share its result rather than starting a
            // second capture.
            if (takeImageCamera)
                return;

            CreateTakeImageCamera();

        }
        void CreateTakeImageCamera()
        {
            // On failure the callback stays queued and is served by the next successful capture.
            if (targetCamera == null)
            {
                Debug.LogError("没有可截图的摄像机");
                return;
            }
            var cameraObj = new GameObject("Take Image Camera");
            takeImageCamera = cameraObj.AddComponent<Camera>();
            cameraObj.transform.parent = targetCamera.transform;
            cameraObj.transform.localPosition = Vector3.zero;
            cameraObj.transform.localRotation = Quaternion.identity;
            cameraObj.transform.localScale = Vector3.zero;
            takeImageCamera.CopyFrom(targetCamera);
            var imageReader = cameraObj.AddComponent<CameraImageReaderComponent>();
            imageReader.TakeImage(OnFinished);
        }
        void OnFinished(Texture2D texture)
        {
            Destroy(takeImageCamera.gameObject);
            // Destroy is deferred, so the camera is dropped now: a callback's request starts a new capture.
            takeImageCamera = null;
            foreach (var callback in callbacks.ToArray())
            {
                callback(texture);
                callbacks.Remove(callback);
            }
        }
    }
    public class CameraImageReaderComponent : MonoBehaviour
    {
        bool finished;
        UnityAction<Texture2D> onFinished;

        public void TakeImage(UnityAction<Texture2D> onFinished)
        {
            // Resetting the flag lets the first OnRenderImage after this call produce exactly one
            // texture.
            finished = false;
            this.onFinished = onFinished;
        }
        void OnRenderImage(RenderTexture src, RenderTexture dest)
        {
            if (finished)
                return;
            var texture = new Texture2D(src.width, src.height, TextureFormat.ARGB32, false);

            RenderTexture lastActive = RenderTexture.active;
            var temp = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src, temp);
            RenderTexture.active = temp;
            texture.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);

            RenderTexture.active = lastActive;
            RenderTexture.ReleaseTemporary(temp);
            texture.Apply();

            finished = true;
            if (onFinished != null)
                onFinished(texture);
        }
    }
}
