/*
 * Keeps a texture in image and passes it to BindTextures, both during Init after base setup and on
 * each later SetImage call.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class ContentImage : ContentBase
{
    [Header("Image")]
    public Texture image;
    public string sourceId;
    public void Init(string id, Mask mask, Texture texture)
    {
        base.Init(id, mask);

        SetImage(texture);
    }

    public void SetImage(Texture texture)
    {
        // Assign & bind to shader
        image = texture;
        BindTextures(image);
    }
}
