// Stand-in for the game's own classes that the plugin patches: plain versions that show their
// English text as it is, so that the patches have something to change. Each patched method is
// kept out of line, so that every call goes through Harmony's patch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace Library.Localization
{
    public class LocalizedStringAsset : ScriptableObject
    {
        private readonly string text;

        public string Key { get; }

        public LocalizedStringAsset(string key, string text)
        {
            Key = key;
            this.text = text;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetText() => text;
    }

    public class LocalizedString
    {
        private readonly string text;

        public LocalizedString(string text)
        {
            this.text = text;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetText() => text;
    }

    public class LocalizedTextMeshProUGUI : TextMeshProUGUI
    {
        private LocalizedStringAsset asset;

        public LocalizedStringAsset Asset
        {
            get => asset;
            set
            {
                asset = value;
                SetText();
            }
        }

        private void SetText()
        {
            text = asset.GetText();
        }
    }
}

namespace UI.UiTextUtils
{
    public class FlowLayoutGroup
    {
        public float SpacingX = 8f;
        public List<string> Items { get; } = new List<string>();
    }

    public class FlowTextBlock : MonoBehaviour
    {
        private int _itemSpacing = 4;

        public int ItemSpacing { get => _itemSpacing; set => _itemSpacing = value; }
        public FlowLayoutGroup CurrentLayoutGroup { get; } = new FlowLayoutGroup();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AppendString(string str)
        {
            CurrentLayoutGroup.Items.AddRange(str.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
    }
}

namespace Entities.Data
{
    public static class StringProcessor
    {
        // The game turns its markup into display text here; the stand-in has no markup to process.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetProcessedString(string rawStr) => rawStr;
    }
}
