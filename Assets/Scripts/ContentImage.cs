using UnityEngine;

/// <summary>
/// Content showing a single texture inside a mask.
/// </summary>
[DisallowMultipleComponent]
public class ContentImage : ContentBase
{
    [Header("Image")]
    public Texture image;
    public string sourceId;
    public void Init(string id, Mask mask, Texture im)
    {
        base.Init(id, mask);

        SetImage(im);
    }

    public void SetImage(Texture im)
    {
        // Assign & bind to shader
        image = im;
        // Binding happens even for a null texture, so the shader slot follows the field.
        BindTextures(image);
    }
}
