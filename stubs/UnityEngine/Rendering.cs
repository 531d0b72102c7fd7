// Stand-in of Unity's rendering types. Nothing is drawn: renderers, sprites, textures, materials, shaders and canvases
// hold their properties. Camera does the real projection maths (perspective by fieldOfView, or orthographic).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum LineAlignment { View, TransformZ }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mipChain arguments are ignored in this stub and no mipmaps exist, unlike
        /// Unity, which builds the texture in the given format with a mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>
        /// Apply does nothing in this stub, while in Unity it uploads the pixel changes to the GPU,
        /// and SetPixel changes are not drawn until it is called.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };

        /// <summary>Local bounds in units, around the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = new Vector2(rect.width, rect.height) / pixelsPerUnit;
                Vector2 center = (new Vector2(rect.width, rect.height) * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(center, size);
            }
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        /// <summary>
        /// Any name gives a new Shader here, while Unity's Shader.Find returns null when no shader
        /// of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var pair in source.properties) properties[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>Sprite and line shaders take a main texture and a tint colour, as the game checks.</summary>
        public bool HasProperty(string name) => true;
        /// <summary>
        /// Both overloads answer true for every name or ID, whereas Unity answers true only for
        /// properties that the material's shader declares.
        /// </summary>
        public bool HasProperty(int id) => true;
        public void SetFloat(string name, float value) => properties[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => properties[id] = value;
        public float GetFloat(string name) => properties.TryGetValue(Shader.PropertyToID(name), out object v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => properties[Shader.PropertyToID(name)] = value;
        public void SetColor(int id, Color value) => properties[id] = value;
        public Color GetColor(string name) => properties.TryGetValue(Shader.PropertyToID(name), out object v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => properties[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => properties[id] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;
        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        public void Clear() => floats.Clear();
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private Material materialValue;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => materialValue; set => materialValue = value; }

        /// <summary>Reading material gives the renderer its own copy, as Unity does.</summary>
        public Material material
        {
            get
            {
                if (materialValue != null && !ownsMaterial) { materialValue = new Material(materialValue); ownsMaterial = true; }
                return materialValue;
            }
            set { materialValue = value; ownsMaterial = true; }
        }

        private bool ownsMaterial;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            foreach (var pair in block.floats) properties.floats[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.Clear();
            foreach (var pair in properties.floats) block.floats[pair.Key] = pair.Value;
        }

        /// <summary>
        /// A plain Renderer's bounds here are a zero-size box at the transform's position, whereas
        /// Unity's enclose the rendered geometry.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = sprite.bounds;
                Vector3 scale = transform.lossyScale;
                Vector3 center = transform.TransformPoint(local.center);
                // The sprite's local size is scaled per axis but never rotated, so a rotated
                // sprite gets its unrotated box, whereas Unity's bounds enclose the rotated
                // sprite.
                Vector3 size = Vector3.Scale(local.size, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                return new Bounds(center, size);
            }
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[2];

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public AnimationCurve widthCurve { get; set; }
        public Gradient colorGradient { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;
        /// <summary>
        /// Clear does nothing in this stub, while Unity's removes every point of the trail.
        /// </summary>
        public void Clear() { }
    }

    public sealed class AnimationCurve
    {
        public float Value { get; private set; }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new AnimationCurve { Value = value };
        public float Evaluate(float time) => Value;
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
        public Color color;
        public float time;
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
        public float alpha;
        public float time;
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        /// <summary>
        /// Nothing is drawn here, while in Unity the line shows in the editor's views.
        /// </summary>
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Color backgroundColor { get; set; }

        public static Camera main =>
            Engine.FindAll<Camera>(false).FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));

        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
        public float aspect => pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f;

        private float HalfHeightAt(float depth) =>
            orthographic ? orthographicSize : depth * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Screen pixels, with z the depth along the camera's forward axis.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Quaternion rotation = transform.rotation;
            Vector3 local = new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w) * (position - transform.position);
            float halfHeight = HalfHeightAt(local.z);
            if (Mathf.Abs(halfHeight) < 1e-12f) halfHeight = 1e-12f;
            Rect pixels = pixelRect;
            float nx = local.x / (halfHeight * aspect);
            float ny = local.y / halfHeight;
            return new Vector3(pixels.x + (nx + 1f) * 0.5f * pixels.width, pixels.y + (ny + 1f) * 0.5f * pixels.height, local.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Rect pixels = pixelRect;
            float nx = (position.x - pixels.x) / pixels.width * 2f - 1f;
            float ny = (position.y - pixels.y) / pixels.height * 2f - 1f;
            Quaternion rotation = transform.rotation;
            if (orthographic)
            {
                Vector3 offset = new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(transform.position + rotation * offset, rotation * Vector3.forward);
            }
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 direction = rotation * new Vector3(nx * tan * aspect, ny * tan, 1f);
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode mode = RenderMode.ScreenSpaceOverlay;

        public RenderMode renderMode
        {
            get => mode;
            set { mode = value; SpanIfRoot(); }
        }

        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        internal override void OnAttached() => SpanIfRoot();

        private void SpanIfRoot()
        {
            if (mode == RenderMode.ScreenSpaceOverlay && isRootCanvas && transform is RectTransform rect) rect.SpanScreen();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
