/*
 * Tracks which source the projector output uses as a mode string, and hands out the matching
 * texture on request. The Show methods and Clear only set Mode and load or store a texture.
 * GetFrame then returns the stored image or test card, or renders the content camera into a new
 * texture. The most recently awoken instance is reachable through Instance, and GetInfo reports
 * the mode together with each display's system size.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarraDex.Api.Runtime
{
    /// <summary>
    /// What the projector shows: the content camera, the test card, an uploaded image, or nothing.
    /// </summary>
    public class DisplayManager : MonoBehaviour
    {
        /// <summary>
        /// These strings are the values Mode takes and GetInfo reports.
        /// </summary>
        public const string ModeContent = "content";
        public const string ModeTestCard = "testCard";
        public const string ModeImage = "image";
        public const string ModeClear = "clear";

        public static DisplayManager Instance { get; private set; }

        public Camera contentCamera;

        public string Mode { get; private set; } = ModeContent;

        private Texture2D _testCard;
        private Texture2D _image;

        void Awake()
        {
            Instance = this;
            // Falls back to the camera tagged MainCamera when none is assigned.
            if (!contentCamera) contentCamera = Camera.main;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void ShowContentCamera()
        {
            Mode = ModeContent;
        }

        public bool ShowTestCard()
        {
            // Loaded from a Resources texture named TestCard on first use. If it is missing, the
            // mode stays as it was and false is returned.
            if (!_testCard) _testCard = Resources.Load<Texture2D>("TestCard");
            if (!_testCard) return false;
            Mode = ModeTestCard;
            return true;
        }

        public void ShowImage(Texture2D image)
        {
            // The manager takes over the new texture and destroys the previous one, unless the
            // same texture is shown again.
            if (_image && _image != image) Destroy(_image);
            _image = image;
            Mode = ModeImage;
        }

        public void Clear()
        {
            Mode = ModeClear;
        }

        public object GetInfo()
        {
            var displays = new List<object>();
            for (int i = 0; i < Display.displays.Length; i++)
            {
                var d = Display.displays[i];
                displays.Add(new { index = i, width = d.systemWidth, height = d.systemHeight, active = d.active });
            }
            return new { mode = Mode, displays };
        }

        /// <summary>
        /// What is shown; null when nothing is. In content mode it is a new capture of the camera.
        /// </summary>
        public Texture2D GetFrame()
        {
            switch (Mode)
            {
                case ModeImage: return _image;
                case ModeTestCard: return _testCard;
                // Content mode returns a new texture on every call, which the caller then owns.
                // Image and test card modes return the stored textures themselves.
                case ModeContent: return contentCamera ? CaptureCamera(contentCamera) : null;
                default: return null;
            }
        }


        private static Texture2D CaptureCamera(Camera cam)
        {
            var target = cam.targetTexture;
            // A camera with a target texture is read as it stands, without rendering. A camera
            // without one is rendered once into a temporary texture at the main display's system
            // size, then its target is reset.
            var rt = target ? target : RenderTexture.GetTemporary(Display.main.systemWidth, Display.main.systemHeight, 24);
            if (!target)
            {
                cam.targetTexture = rt;
                cam.Render();
                cam.targetTexture = null;
            }

            // ReadPixels copies from whichever render texture is active, so the previous one is
            // saved here and restored afterwards.
            var previous = RenderTexture.active;
            RenderTexture.active = rt;
            var frame = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            frame.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            frame.Apply();
            RenderTexture.active = previous;
            // Only the temporary texture is released; a camera's own target is left alone.
            if (!target) RenderTexture.ReleaseTemporary(rt);
            return frame;
        }
    }
}
