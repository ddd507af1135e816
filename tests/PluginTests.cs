/*
 * Tests the plugin end to end under xUnit. BootedPlugin is built once per PluginTests run: it
 * writes a translation table next to the plugin assembly, makes a font and a title, then adds the
 * plugin and sends Start while capturing console output. The PluginTests cases read the
 * dictionaries, fonts and objects that this boot left behind. The missing-table case moves that
 * file away and always puts it back, and the Update case pumps Update itself. TokenizerTests needs
 * no boot.
 */
using System;
using System.IO;
using System.Threading;
using Entities.Data;
using Library.Localization;
using TMPro;
using UI.UiTextUtils;
using UnityEngine;
using Xunit;

namespace CombolandsJapanese.Tests
{
    // Boots the plugin once, as BepInEx does, over a table of its own with a row for each loader rule,
    // after the game has made a font and a localized title.
    public class BootedPlugin
    {
        /// <summary>
        /// The table sits beside the plugin assembly, and the missing-table test moves exactly this
        /// path to make the plugin report "Master TSV not found".
        /// </summary>
        public static readonly string TablePath = Path.Combine(Path.GetDirectoryName(typeof(CombolandsJapanesePlugin).Assembly.Location), "combolands_ja_master.tsv");
        public readonly GameObject Host = new GameObject();
        /// <summary>
        /// Field initializers run before the constructor body, so this font and the title below
        /// exist before the plugin is added, and Start has to reach them.
        /// </summary>
        public readonly TMP_FontAsset GameFont = new TMP_FontAsset { material = Underlay(0.4f, -0.5f, 0.3f) };
        public readonly LocalizedTextMeshProUGUI Title = new LocalizedTextMeshProUGUI { Asset = new LocalizedStringAsset("menu.title", "Combo Lands") };
        public readonly string BootLog;

        public BootedPlugin()
        {
            // Nine rows: "short" has only two columns and is dropped, leaving 8 entries.
            // "__HARDCODED_1" adds no key and "untitled" adds no English string, so there are 7 of
            // each. The C# "\\n" writes a literal backslash-n, which the loader must turn into a
            // newline.
            File.WriteAllText(TablePath, string.Join("\n",
                "menu.title\tCombo Lands\tコンボランド",
                "menu.start\tStart Game\tゲーム開始",
                "short\tonly two columns",
                "tutorial.combo\tChain\\nskills\tスキルを\\nつなぐ",
                "__HARDCODED_1\tPress any key\t何かキーを押して",
                "StringProcessor.attack\tRaise attack.\t攻撃力を上げる。",
                "untitled\t\t無題",
                "exact\tSpaced\t正確",
                "padded\t Spaced \t余白"));
            // BootLog holds only what AddComponent and Start print.
            BootLog = Capture(() =>
            {
                Host.AddComponent<CombolandsJapanesePlugin>();
                Host.SendMessage("Start");
            });
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter and restores it in finally, so a throwing action
        /// still gives the console back; only writes made through Console are captured.
        /// </summary>
        public static string Capture(Action run)
        {
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { run(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>
        /// Sets the three underlay floats that AssertUnderlay reads back, so a test can see whether
        /// a material was changed.
        /// </summary>
        public static Material Underlay(float offsetX, float offsetY, float dilate)
        {
            var material = new Material(new Shader());
            material.SetFloat("_UnderlayOffsetX", offsetX);
            material.SetFloat("_UnderlayOffsetY", offsetY);
            material.SetFloat("_UnderlayDilate", dilate);
            return material;
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one BootedPlugin and share it across every test in this
    /// class.
    /// </summary>
    public class PluginTests : IClassFixture<BootedPlugin>
    {
        private readonly BootedPlugin boot;

        public PluginTests(BootedPlugin boot)
        {
            this.boot = boot;
        }

        [Fact]
        public void Boot_LoadsTheTableByItsRules()
        {
            var keys = CombolandsJapanesePlugin.KeyToJa;
            var strings = CombolandsJapanesePlugin.EnToJa;
            // 8 entries is the 9 rows minus "short"; the 7 keys omit "__HARDCODED_1" and the 7
            // strings omit the empty English of "untitled".
            Assert.Contains("Loaded 8 Japanese dictionary entries (7 keys, 7 strings).", boot.BootLog);
            Assert.False(keys.ContainsKey("short") || strings.ContainsKey("only two columns"));
            Assert.Equal("スキルを\nつなぐ", strings["Chain\nskills"]);
            Assert.False(keys.ContainsKey("__HARDCODED_1"));
            Assert.Equal("何かキーを押して", strings["Press any key"]);
            // Values under "StringProcessor." keys are stored already tokenized with spaces.
            Assert.Equal("攻撃 力を 上げ る。", keys["StringProcessor.attack"]);
            Assert.Equal("正確", strings["Spaced"]);
            // Trimmed and padded English are kept as separate entries with their own translations.
            Assert.Equal("余白", strings[" Spaced "]);
        }

        [Fact]
        public void Boot_WithoutTable_LogsAnErrorAndStillPatches()
        {
            // The fixture read the table when it was built, so removing the file only affects the
            // new component made here. That component gets only AddComponent, which shows Awake
            // alone both logs the error and applies the patches.
            File.Move(BootedPlugin.TablePath, BootedPlugin.TablePath + ".away");
            string log;
            try { log = BootedPlugin.Capture(() => new GameObject().AddComponent<CombolandsJapanesePlugin>()); }
            finally { File.Move(BootedPlugin.TablePath + ".away", BootedPlugin.TablePath); }
            Assert.Contains("[Error  :Combolands Complete Japanese Patch] Master TSV not found", log);
            Assert.Contains("Harmony patches applied successfully!", log);
        }

        [Fact]
        public void LocalizedStringAsset_GetText_KeyFirstThenEnglish()
        {
            // The key wins over the English: "menu.start" gives ゲーム開始 even though the English is
            // "Combo Lands".
            Assert.Equal("ゲーム開始", new LocalizedStringAsset("menu.start", "Combo Lands").GetText());
            Assert.Equal("余白", new LocalizedStringAsset("unknown", " Spaced ").GetText());
            // A null key is tolerated; "  Spaced" has no exact entry, so its trimmed form "Spaced"
            // gives 正確.
            Assert.Equal("正確", new LocalizedStringAsset(null, "  Spaced").GetText());
            Assert.Equal("Not here", new LocalizedStringAsset("unknown", "Not here").GetText());
        }

        [Fact]
        public void LocalizedString_GetText_EnglishExactThenTrimmed()
        {
            // An exact match beats trimming: " Spaced " gives 余白, not the 正確 that trimming would
            // give.
            Assert.Equal("余白", new LocalizedString(" Spaced ").GetText());
            Assert.Equal("正確", new LocalizedString("Spaced\t").GetText());
        }

        [Fact]
        public void StringProcessor_GetProcessedString_TranslatesThenTokenizes()
        {
            // Text is translated first and then tokenized; untranslated text comes back unchanged.
            Assert.Equal("攻撃 力を 上げ る。", StringProcessor.GetProcessedString("Raise attack."));
            Assert.Equal("Not here", StringProcessor.GetProcessedString("Not here"));
        }

        [Fact]
        public void FlowTextBlock_AppendString_CompactsSpacingAboveOne()
        {
            var block = new FlowTextBlock();
            block.AppendString("攻撃 力を");
            Assert.Equal(1, block.ItemSpacing);
            Assert.Equal(1f, block.CurrentLayoutGroup.SpacingX);

            // Spacing already at or below one is left alone: 0 and 0.5 survive the append.
            var tight = new FlowTextBlock { ItemSpacing = 0 };
            tight.CurrentLayoutGroup.SpacingX = 0.5f;
            tight.AppendString("攻撃");
            Assert.Equal(0, tight.ItemSpacing);
            Assert.Equal(0.5f, tight.CurrentLayoutGroup.SpacingX);
        }

        [Fact]
        public void TextSetter_ReplacesEnglishExactThenTrimmed()
        {
            // The setter also runs in an object initializer, so the replacement happens on
            // construction.
            var label = new TextMeshProUGUI { text = " Spaced " };
            Assert.Equal("余白", label.text);
            label.text = "Spaced  ";
            Assert.Equal("正確", label.text);
        }

        [Fact]
        public void Start_GivesLoadedFontsOneCompactJapaneseFallback()
        {
            // Exactly one fallback is added. Its line height is 28 * 1.05 = 29.4 and its descent
            // is 28 * -0.15 = -4.2, compared to 4 decimal places.
            var fallback = Assert.Single(boot.GameFont.fallbackFontAssetTable);
            Assert.Equal("Native_Japanese_TMP_Fallback_v2", fallback.name);
            Assert.Equal(0.72f, fallback.faceInfo.scale);
            Assert.Equal(28 * 1.05f, fallback.faceInfo.lineHeight, 4);
            Assert.Equal(28 * -0.15f, fallback.faceInfo.descentLine, 4);
        }

        [Fact]
        public void Start_ShowsTitlesMadeBeforeTheBootInJapanese()
        {
            Assert.Equal("コンボランド", boot.Title.text);
        }

        [Fact]
        public void Update_GivesLaterFontsTheFallbackAndTamesItsSubmeshes()
        {
            var fallback = boot.GameFont.fallbackFontAssetTable[0];
            // This font is made after Start, so only Update can give it the fallback.
            var laterFont = new TMP_FontAsset { material = BootedPlugin.Underlay(0f, 0f, 0f) };
            var wide = new TMP_SubMeshUI { fontAsset = fallback, sharedMaterial = BootedPlugin.Underlay(0.4f, -0.5f, 0.3f) };
            var left = new TMP_SubMeshUI { fontAsset = fallback, sharedMaterial = BootedPlugin.Underlay(-0.4f, 0f, 0f) };
            var inside = new TMP_SubMeshUI { fontAsset = fallback, sharedMaterial = BootedPlugin.Underlay(0.25f, -0.25f, 0.1f) };
            var gameText = new TMP_SubMeshUI { fontAsset = boot.GameFont, sharedMaterial = BootedPlugin.Underlay(0.4f, -0.5f, 0.3f) };

            // Pumps Update every 10 ms until the later font has a table or 1.2 s of unscaled time
            // pass, so a delayed assignment still gets its turn.
            for (float end = Time.unscaledTime + 1.2f; laterFont.fallbackFontAssetTable == null && Time.unscaledTime < end; Thread.Sleep(10))
                boot.Host.SendMessage("Update");

            Assert.Same(fallback, Assert.Single(laterFont.fallbackFontAssetTable));
            // The fallback is not given a fallback of its own.
            Assert.Null(fallback.fallbackFontAssetTable);
            // Only submeshes drawing with the fallback are changed. "wide" goes from 0.4, -0.5,
            // 0.3 to 0.2, -0.2, 0, and "left" goes from -0.4 to -0.2. "inside" keeps its values,
            // and so does gameText, which uses the game font.
            AssertUnderlay(wide, 0.2f, -0.2f, 0f);
            AssertUnderlay(left, -0.2f, 0f, 0f);
            AssertUnderlay(inside, 0.25f, -0.25f, 0.1f);
            AssertUnderlay(gameText, 0.4f, -0.5f, 0.3f);
        }

        private static void AssertUnderlay(TMP_SubMeshUI submesh, float offsetX, float offsetY, float dilate)
        {
            var material = submesh.sharedMaterial;
            // Comparing one tuple reports all three floats together when any of them differs.
            Assert.Equal((offsetX, offsetY, dilate), (material.GetFloat("_UnderlayOffsetX"), material.GetFloat("_UnderlayOffsetY"), material.GetFloat("_UnderlayDilate")));
        }
    }

    public class TokenizerTests
    {
        /// <summary>
        /// Worked cases: 攻撃力を上げる。 splits into 攻撃 / 力を / 上げ / る。, and 、 ends a chunk. ちょっと stays
        /// whole. "{ [tapIcon] }" loses its inner spaces and stands apart, and "@" stands alone. A
        /// &lt;b&gt; tag's contents are kept as written. An unclosed "{" leaves the text as is, and
        /// CRLF becomes one space.
        /// </summary>
        [Theory]
        [InlineData("攻撃力を上げる。", "攻撃 力を 上げ る。")]
        [InlineData("あ、いう", "あ、 いう")]
        [InlineData("ちょっと", "ちょっと")]
        [InlineData("{ [tapIcon] }を@<b>強 い</b>", "{[tapIcon]} を @ <b>強 い</b>")]
        [InlineData("{0}回攻撃 {あい", "{0}回攻撃 {あい")]
        [InlineData("一行\r\n二行", "一行 二行")]
        public void TokenizeJaForFlowText_ChunksByItsRules(string text, string expected)
        {
            Assert.Equal(expected, CombolandsJapanesePlugin.TokenizeJaForFlowText(text));
        }
    }
}
