/*
 * Turns a grayscale mask image into a signed distance field texture and shows it on a
 * camera-facing quad, whose material takes feather, expand, a group stencil value and a render
 * queue. Init builds the material from the given shader and fits the quad to the full view.
 * SetImage then converts the image, binds the field as _MaskTex and, when a camera is set, shrinks
 * the quad to the field's bounding box. The feather, expand and group setters push each change
 * into the material, and all four setters raise an event only when the value actually changes. All
 * masks share one static unit quad mesh.
 */
using System;
using UnityEngine;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using Rect = UnityEngine.Rect;


[DisallowMultipleComponent, RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class Mask : MonoBehaviour
{
    [Header("Identity")]
    public string id;

    [Header("Mask")]
    [SerializeField] Texture2D _maskTexture;

    [SerializeField, Range(0f, 1f)] float _feather;
    [SerializeField, Range(-1f, 1f)] float _expand;

    public event Action<float> OnFeatherChanged;
    public event Action<float> OnExpandChanged;
    public event Action<Texture2D> OnMaskTextureChanged;
    public event Action<int> OnGroupIndexChanged;

    public Texture2D maskTexture
    {
        get => _maskTexture;
        set
        {
            if (_maskTexture != value)
            {
                _maskTexture = value;
                OnMaskTextureChanged?.Invoke(_maskTexture);
            }
        }
    }
    public float feather
    {
        get => _feather;
        set
        {
            if (Mathf.Abs(_feather - value) > 0.0001f)
            {
                _feather = value;
                if (mat != null) mat.SetFloat("_Feather", _feather);
                OnFeatherChanged?.Invoke(_feather);
            }
        }
    }
    public float expand
    {
        get => _expand;
        set
        {
            if (Mathf.Abs(_expand - value) > 0.0001f)
            {
                _expand = value;
                if (mat != null) mat.SetFloat("_Expand", _expand);
                OnExpandChanged?.Invoke(_expand);
            }
        }
    }
    // Mask stencil reference
    public int stencilRef => Mathf.Clamp(_groupIndex + 1, 1, 255);
    // Z-order offset for group it belongs to
    public int groupIndex
    {
        get => _groupIndex;
        set
        {
            if (_groupIndex != value)
            {
                _groupIndex = value;
                if (mat != null)
                {
                    // Each group takes a 100-wide band above 2950: group 0 draws at 2950 and group
                    // 1 at 3050, so higher groups draw later.
                    mat.renderQueue = 2950 + 100 * _groupIndex;
                    mat.SetInt("_StencilRef", stencilRef);
                }
                OnGroupIndexChanged?.Invoke(_groupIndex);
            }
        }
    }
    private int _groupIndex;
    public Camera cameraRef { get => camRef; }
    MeshRenderer mr;
    MeshFilter mf;
    Material mat;
    Camera camRef;
    private static Mesh sQuad;

    // ------- Init 

    // group = layer index this mask belongs to
    public void Init(string id, Texture2D mask, int group, Shader maskShader, Camera cam)
    {
        this.id = id;
        camRef = cam;
        _groupIndex = group;

        mf = GetComponent<MeshFilter>();
        mr = GetComponent<MeshRenderer>();

        // An existing mesh is kept; otherwise the shared unit quad is used.
        if (!mf.sharedMesh) mf.sharedMesh = UnitQuad();

        mat = new Material(maskShader);

        // feather default (mask)
        mat.SetFloat("_Feather", _feather);
        mat.SetFloat("_Expand", _expand);
        mat.SetInt("_StencilRef", stencilRef);
        mat.renderQueue = 2950 + 100 * _groupIndex;

        mr.sharedMaterial = mat;

        FitQuadToCamera(transform, camRef);
        SetImage(mask);
    }

    // Swap mask texture at runtime.
    public void SetImage(Texture2D newMask)
    {
        // The stored texture is the processed distance field, not the source image, and is null
        // when the source is null. The field made for the previous image is released.
        if (maskTexture) Destroy(maskTexture);
        maskTexture = ProcessMaskToSDF(newMask, id, true);
        if (mat != null) mat.SetTexture("_MaskTex", maskTexture);
        if (camRef != null)
        {
            // The box is measured on the distance field, not on the source image, so it includes
            // the outside band that still encodes above 1. That band reaches roughly 49 pixels
            // past the shape's edge, clipped to the texture.
            Rect uv = ComputeAabbUv(maskTexture);
            if (uv.width > 0f && uv.height > 0f)
            {
                FitQuadToCameraRect(transform, camRef, uv);
            }
            else
            {
                // fallback to full-screen if nothing found
                FitQuadToCamera(transform, camRef);
                Debug.LogWarning($"[Mask:{id}] SetImage AABB empty; reverted to full-screen quad.");
            }
        }
    }


    // --------- Inspector live preview -------------------------
    void OnValidate()
    {
        // Inspector edits write the backing fields directly and skip the property setters, so this
        // pushes them to the material and raises the events. It does nothing outside play mode or
        // before Init creates the material.
        if (!Application.isPlaying || mat == null) return;
        if (mat != null)
        {
            mat.SetFloat("_Feather", _feather);
            mat.SetFloat("_Expand", _expand);
        }
        OnFeatherChanged?.Invoke(_feather);
        OnExpandChanged?.Invoke(_expand);
    }

    // ---------------- CPU SDF gen --------------------
    static Texture2D ProcessMaskToSDF(Texture2D inputMask, string maskId, bool debugDump)
    {
        if (inputMask == null)
        {
            Debug.LogError("[Mask] ProcessMaskToSDF: inputMask is null");
            return null;
        }

        int w = inputMask.width;
        int h = inputMask.height;

        // GetPixels32 lists rows from the bottom, and the bytes go back into the texture in the
        // same order, so orientation is kept. The input must be CPU-readable.
        Color32[] pixels = inputMask.GetPixels32();

        using var mask = new Mat(h, w, CvType.CV_8UC1);

        var bytes = new byte[w * h];
        for (int i = 0; i < pixels.Length; i++)
            bytes[i] = pixels[i].r;

        mask.put(0, 0, bytes);

        using var bin = new Mat();
        using var inv = new Mat();
        using var distIn = new Mat();
        using var distOut = new Mat();
        using var sdf = new Mat(h, w, CvType.CV_32FC1);

        // bin = (mask > 127) ? 255 : 0
        Imgproc.threshold(mask, bin, 127, 255, Imgproc.THRESH_BINARY);

        // Invert for outside distance transform
        Core.bitwise_not(bin, inv);

        // Euclidean distance transforms (DIST_L2, precise mask).
        Imgproc.distanceTransform(bin, distIn, Imgproc.DIST_L2, 0);
        Imgproc.distanceTransform(inv, distOut, Imgproc.DIST_L2, 0);

        float[] sdfData = new float[w * h];

        // distIn / distOut are CV_32FC1 (single-channel float)
        float[] inVals = new float[w * h];
        float[] outVals = new float[w * h];
        byte[] binVals = new byte[w * h];

        distIn.get(0, 0, inVals);
        distOut.get(0, 0, outVals);
        bin.get(0, 0, binVals);

        for (int i = 0; i < w * h; i++)
        {
            // Inside (bin == 255): positive distance, Outside: negative distance
            sdfData[i] = (binVals[i] > 0) ? inVals[i] : -outVals[i];
        }

        sdf.put(0, 0, sdfData);

        const float max = 50.0f;
        var normalized = new byte[w * h];

        for (int i = 0; i < w * h; i++)
        {
            float norm = (sdfData[i] / max) * 0.5f + 0.5f;
            normalized[i] = (byte)Mathf.Clamp(255 * norm, 0, 255);
        }

        // A single-channel R8 texture, linear so no sRGB conversion applies, without mipmaps, so
        // the shader reads the byte values unchanged.
        Texture2D tex = new Texture2D(w, h, TextureFormat.R8, false, true);
        tex.LoadRawTextureData(normalized);
        tex.Apply(false, false);

        return tex;
    }

    // --------- Quad utils ----------------
    internal static Mesh UnitQuad()
    {
        if (sQuad) return sQuad;

        sQuad = new Mesh { name = "Garradex_UnitQuad" };
        sQuad.SetVertices(new Vector3[]
        {
            new Vector3(-0.5f,-0.5f,0), new Vector3(0.5f,-0.5f,0),
            new Vector3(-0.5f, 0.5f,0), new Vector3(0.5f, 0.5f,0)
        });
        sQuad.SetUVs(0, new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
        sQuad.SetTriangles(new[] { 0, 2, 1, 2, 3, 1 }, 0);
        sQuad.RecalculateNormals();
        return sQuad;
    }

    // Full-screen quad fit
    public static void FitQuadToCamera(Transform t, Camera cam)
    {
        if (!cam) return;
        t.rotation = cam.transform.rotation;
        // The quad sits just past the near clip plane. In perspective the visible height there is
        // 2·z·tan(fov/2): near 0.3 and fov 60 give z 0.31 and a height of about 0.358, multiplied
        // by aspect for the width.
        float z = Mathf.Max(0.01f, cam.nearClipPlane + 0.01f);
        t.position = cam.transform.position + cam.transform.forward * z;

        float h, w;
        if (cam.orthographic)
        {
            h = cam.orthographicSize * 2f;
            w = h * cam.aspect;
        }
        else
        {
            h = 2f * z * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            w = h * cam.aspect;
        }
        t.localScale = new Vector3(w, h, 1f);
    }

    // AABB-fit: scale & position a quad to a normalized UV rect [0..1] in screen space
    public static void FitQuadToCameraRect(Transform t, Camera cam, Rect uvRect)
    {
        if (!cam) return;

        float z = Mathf.Max(0.01f, cam.nearClipPlane + 0.01f);
        float viewH, viewW;

        if (cam.orthographic)
        {
            viewH = cam.orthographicSize * 2f;
            viewW = viewH * cam.aspect;
        }
        else
        {
            viewH = 2f * z * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            viewW = viewH * cam.aspect;
        }

        // uvRect is normalized: (x,y,width,height) in [0..1]
        // Center in [-0.5..0.5] space
        float uSizeNorm = Mathf.Clamp01(uvRect.width);
        float vSizeNorm = Mathf.Clamp01(uvRect.height);
        float cx = Mathf.Clamp01(uvRect.x + uvRect.width * 0.5f);
        float cy = Mathf.Clamp01(uvRect.y + uvRect.height * 0.5f);

        // Scale quad to cover the normalized UV fraction of the view
        float scaleX = uSizeNorm * viewW;
        float scaleY = vSizeNorm * viewH;

        // Offsets relative to screen center
        float offX = (cx - 0.5f) * viewW;
        float offY = (cy - 0.5f) * viewH;

        t.rotation = cam.transform.rotation;
        t.position = cam.transform.position + cam.transform.forward * z
                     + cam.transform.right * offX
                     + cam.transform.up * offY;
        t.localScale = new Vector3(scaleX, scaleY, 1f);
    }

    /// <summary>
    /// Returns the normalized bounding box of pixels whose red value exceeds 1, with y counted from
    /// the bottom like Texture2D rows; e.g. columns 20 to 59 of a 100-wide mask give x 0.2 to 0.6.
    /// An empty mask gives a zero rect, and an unreadable texture gives the full unit rect.
    /// </summary>
    public static Rect ComputeAabbUv(Texture2D maskTex)
    {
        if (maskTex == null) return new Rect(0, 0, 0, 0);

        if (!maskTex.isReadable)
        {
            Debug.LogWarning($"[Mask] mask texture '{maskTex.name}' is not readable. Enable Read/Write or provide CPU-accessible data.");
            return new Rect(0f, 0f, 1f, 1f);
        }

        int w = maskTex.width;
        int h = maskTex.height;
        Color32[] pixels = maskTex.GetPixels32();

        using (Mat mask = new Mat(h, w, CvType.CV_8UC1))
        {
            var bytes = new byte[w * h];
            for (int i = 0; i < pixels.Length; i++)
                bytes[i] = pixels[i].r;
            mask.put(0, 0, bytes);

            using (Mat bin = new Mat())
            {
                using (MatOfPoint nonZero = new MatOfPoint())
                {
                    Imgproc.threshold(mask, bin, 1, 255, Imgproc.THRESH_BINARY);
                    Core.findNonZero(bin, nonZero);

                    if (nonZero.empty())
                        return new Rect(0, 0, 0, 0);

                    OpenCVForUnity.CoreModule.Rect r = Imgproc.boundingRect(nonZero);
                    if (r.width <= 0 || r.height <= 0)
                        return new Rect(0, 0, 0, 0);

                    float xMin = (float)r.x / w;
                    float xMax = (float)(r.x + r.width) / w;
                    float yMin = (float)r.y / h;
                    float yMax = (float)(r.y + r.height) / h;

                    return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
                }
            }
        }
    }
}
