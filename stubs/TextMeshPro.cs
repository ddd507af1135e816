// Stand-in for TextMeshPro (Unity.TextMeshPro.dll): texts that hold what they are given, submeshes
// that draw with a font asset's material, and font assets made by a plain stand-in for the font
// engine, which reads no font file and renders no glyph.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        // Kept out of line, as are the game's patched methods, so that every call goes through Harmony's patch.
        public string text { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_SubMeshUI : MaskableGraphic
    {
        public TMP_FontAsset fontAsset;
        public Material sharedMaterial;

        // No mask modifies the material here, so the submesh draws with its shared one.
        public override Material materialForRendering => sharedMaterial;
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
        public Material material;
        public List<TMP_FontAsset> fallbackFontAssetTable;

        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            return Create(Path.GetFileNameWithoutExtension(fontFilePath), samplingPointSize);
        }

        public static TMP_FontAsset CreateFontAsset(string familyName, string styleName, int pointSize = 90)
        {
            return Create($"{familyName} {styleName}", pointSize);
        }

        private static TMP_FontAsset Create(string name, int pointSize)
        {
            var material = new Material(new Shader());
            foreach (var property in new[] { "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate" })
                material.SetFloat(property, 0f);
            return new TMP_FontAsset { name = name, faceInfo = new FaceInfo { pointSize = pointSize, scale = 1f }, material = material };
        }
    }
}
