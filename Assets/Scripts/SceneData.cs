/*
 * Holds the current scan and depth textures, with the resolution taken from the scan, and derives
 * auxiliary images from both; UpdateScanTextures must run before GenerateAuxImages.
 */
using UnityEngine;
using Garradex.Effects;

public class SceneData
{
    public Vector2Int renderResolution;
    public float currentTime = 0;
    public Texture2D scanTexture;
    public Texture2D depthTexture;
    public AuxiliaryImageGenerator.AuxiliaryImages auxImages;

    public void UpdateScanTextures(Texture2D scanTex, Texture2D depthTex)
    {
        scanTexture = scanTex;
        depthTexture = depthTex;
        renderResolution = new Vector2Int(scanTexture.width, scanTexture.height);
    }

    public void GenerateAuxImages()
    {
        auxImages = new AuxiliaryImageGenerator(true).Generate(scanTexture, depthTexture);
    }
}
