// Plays the host's part from the command line: the game makes a font and a title, BepInEx loads
// the plugin (Awake, then Start, then Update each frame), and the game shows each argument.
// Usage: dotnet run --project example -- [KEY=]TEXT ...
using System;
using System.Linq;
using System.Threading;
using CombolandsJapanese;
using Entities.Data;
using Library.Localization;
using TMPro;
using UI.UiTextUtils;
using UnityEngine;

namespace CombolandsJapanese.Example
{
    /// <summary>
    /// Plays the host's part, in the order the engine and BepInEx would, and prints what each text
    /// looks like at every step.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The game, before the plugin loads.
            var gameFont = NewFont("GameFont");
            // Setting Asset calls SetText at once, so the title holds its text before the plugin
            // exists.
            var title = new LocalizedTextMeshProUGUI { Asset = new LocalizedStringAsset("menu.title", "Combo Lands") };

            // BepInEx loads the plugin.
            var host = new GameObject();
            // AddComponent calls Awake straight away; Start comes only from the SendMessage below,
            // so Awake always runs first.
            host.AddComponent<CombolandsJapanesePlugin>();
            // SendMessage finds Start by name on every component, private or not, and skips a
            // component that has none.
            host.SendMessage("Start");
            Console.WriteLine($"Title after Start: {Show(title.text)}");
            PrintFallback(gameFont);

            // The game loads another font and draws Japanese with the fallback, frame after frame.
            var laterFont = NewFont("LaterFont");
            // The material is copied from gameFont's, floats included, so the submesh starts with
            // underlay 0.4, -0.5 and 0.3; the font is null if the table is null or empty.
            var submesh = new TMP_SubMeshUI { fontAsset = gameFont.fallbackFontAssetTable?.FirstOrDefault(), sharedMaterial = new Material(gameFont.material) };
            // Sends Update about every 16 ms for one second of stopwatch time, roughly sixty
            // frames.
            for (float end = Time.unscaledTime + 1f; Time.unscaledTime < end; Thread.Sleep(16))
                host.SendMessage("Update");
            PrintFallback(laterFont);
            var m = submesh.sharedMaterial;
            // GetFloat gives 0 for a property never set.
            Console.WriteLine($"Fallback submesh underlay: offset X {m.GetFloat("_UnderlayOffsetX")}, offset Y {m.GetFloat("_UnderlayOffsetY")}, dilate {m.GetFloat("_UnderlayDilate")}");

            foreach (var arg in args)
            {
                int eq = arg.IndexOf('=');
                // Keyed only if '=' is not the first character and no space comes before it: "a=b"
                // gives key a and text b, while "=b" and "hi there=b" stay whole.
                bool keyed = eq > 0 && !arg.Substring(0, eq).Contains(' ');
                string key = keyed ? arg.Substring(0, eq) : null;
                string text = keyed ? arg.Substring(eq + 1) : arg;
                string processed = StringProcessor.GetProcessedString(text);
                // The text setter is kept out of line, so a patch on it sees this assignment.
                var label = new TextMeshProUGUI { text = text };
                var block = new FlowTextBlock();
                // AppendString splits on spaces and drops empty pieces, so "a  b" gives items [a]
                // [b].
                block.AppendString(processed);

                Console.WriteLine();
                Console.WriteLine(keyed ? $"{Show(text)} (key {key})" : Show(text));
                Console.WriteLine($"  LocalizedStringAsset: {Show(new LocalizedStringAsset(key, text).GetText())}");
                Console.WriteLine($"  LocalizedString:      {Show(new LocalizedString(text).GetText())}");
                Console.WriteLine($"  StringProcessor:      {Show(processed)}");
                Console.WriteLine($"  TextMeshProUGUI:      {Show(label.text)}");
                Console.WriteLine($"  FlowTextBlock:        [{string.Join("] [", block.CurrentLayoutGroup.Items)}], item spacing {block.ItemSpacing}, SpacingX {block.CurrentLayoutGroup.SpacingX}");
            }
        }

        /// <summary>
        /// Gives the font nonzero underlay values, unlike the zeros that CreateFontAsset sets.
        /// </summary>
        private static TMP_FontAsset NewFont(string name)
        {
            var material = new Material(new Shader());
            material.SetFloat("_UnderlayOffsetX", 0.4f);
            material.SetFloat("_UnderlayOffsetY", -0.5f);
            material.SetFloat("_UnderlayDilate", 0.3f);
            return new TMP_FontAsset { name = name, material = material };
        }

        private static void PrintFallback(TMP_FontAsset font)
        {
            var fallback = font.fallbackFontAssetTable?.FirstOrDefault();
            Console.WriteLine(fallback == null
                ? $"{font.name} fallback: none"
                : $"{font.name} fallback: {fallback.name}, scale {fallback.faceInfo.scale}, line height {fallback.faceInfo.lineHeight}");
        }

        /// <summary>
        /// Wraps the text in quotes and writes newlines as \n; a null string throws.
        /// </summary>
        private static string Show(string s) => $"\"{s.Replace("\n", "\\n")}\"";
    }
}
