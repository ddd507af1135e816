/*
 * Translates the game's UI text to Japanese at runtime by loading a tab-separated dictionary and
 * hooking localization and text-setting methods through Harmony. Awake fills two maps, one by
 * localization key and one by English text, reflects a FlowTextBlock spacing field, and only then
 * applies the patches declared on this class. Postfixes on the GetText methods swap results by key
 * first, then by exact or trimmed English. Prefixes on the string processor and the TMP_Text
 * setter swap the incoming text, and processor text is re-split into space-separated chunks so
 * flow layout can wrap it. Start and a half-second Update poll build a Japanese font asset from a
 * system font, attach it as a fallback to every loaded font asset and tone down underlay offsets,
 * with static sets recording what is already done so each later sweep skips it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Library.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;
using UI.UiTextUtils;

namespace CombolandsJapanese
{
    [BepInPlugin("com.antigravity.combolands.jp", "Combolands Complete Japanese Patch", "2.0.0")]
    public class CombolandsJapanesePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake from the plugin's Logger; static so the static patch methods and
        /// helpers can log.
        /// </summary>
        public static ManualLogSource Log;
        
        // Dictionaries
        public static Dictionary<string, string> KeyToJa = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps English source text to Japanese, both exactly as written in the file and in trimmed
        /// form; every lookup tries the exact text first and then the trimmed text, so stray
        /// surrounding whitespace in game strings still matches.
        /// </summary>
        public static Dictionary<string, string> EnToJa = new Dictionary<string, string>(StringComparer.Ordinal);
        
        // Font handling
        private static TMP_FontAsset jpFontAsset;
        /// <summary>
        /// Font assets that already received the Japanese fallback; each sweep skips them, so each
        /// font is patched at most once.
        /// </summary>
        private static HashSet<TMP_FontAsset> patchedFonts = new HashSet<TMP_FontAsset>();
        /// <summary>
        /// Instance IDs of materials already passed through FixUnderlayMaterial, so each material
        /// is adjusted at most once.
        /// </summary>
        private static HashSet<int> patchedMaterials = new HashSet<int>();
        
        // Reflection fields for FlowTextBlock spacing cleanup
        private static FieldInfo flowItemSpacingField;
        
        // Regex patterns for safe text splitting
        private static readonly Regex TagOrBreakRegex = new Regex(@"(\{?\[[A-Za-z0-9_]+\]\}?|@|<b>[^<]*</b>)", RegexOptions.Compiled);
        /// <summary>
        /// Matches a numeric brace placeholder such as {0} or {1:N0}. The tag pattern above is one
        /// capture group, so Regex.Split keeps each matched tag as its own element in the output.
        /// </summary>
        private static readonly Regex PlaceHolderRegex = new Regex(@"\{[0-9]+[^\}]*\}", RegexOptions.Compiled);

        /// <summary>
        /// Unscaled time of the next font sweep; starting at 0 makes the first Update run a sweep
        /// at once.
        /// </summary>
        private float nextCheckTime = 0f;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo("Initializing Combolands Complete Japanese Patch v2.0.0...");
            
            // Loaded before the Harmony patches are applied, so the hooks have data the first time
            // they fire.
            LoadMasterDictionary();
            
            // Reflect FlowTextBlock _itemSpacing
            try
            {
                // If the field does not exist, GetField returns null and the AppendString prefix
                // skips its spacing step.
                flowItemSpacingField = typeof(FlowTextBlock).GetField("_itemSpacing", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            }
            catch (Exception ex)
            {
                Log.LogWarning($"Could not reflect FlowTextBlock._itemSpacing: {ex.Message}");
            }
            
            try
            {
                var harmony = new Harmony("com.antigravity.combolands.jp");
                // Patches only the methods of this class that carry Harmony attributes; a failure
                // is logged and the plugin keeps running with its dictionaries loaded but no text
                // replaced.
                harmony.CreateClassProcessor(typeof(CombolandsJapanesePlugin)).Patch();
                Log.LogInfo("Harmony patches applied successfully!");
            }
            catch (Exception ex)
            {
                Log.LogError($"Failed to apply Harmony patches: {ex}");
            }
        }
        
        /// <summary>
        /// Runs after Awake, so text already displayed before the hooks existed is re-fetched
        /// through the patched paths.
        /// </summary>
        private void Start()
        {
            // Initial sweep of loaded fonts and materials
            EnsureFontsAndMaterials();
            
            // Refresh all existing localized text on scene
            RefreshAllExistingSceneTexts();
        }
        
        // Background scanner (every 0.5s)
        private void Update()
        {
            // Unscaled time keeps the sweep running while the game's time scale is zero.
            if (Time.unscaledTime > nextCheckTime)
            {
                nextCheckTime = Time.unscaledTime + 0.5f;
                EnsureFontsAndMaterials();
            }
        }
        
        // =========================
        // DATA PROCESSING
        // =========================
        
        private void LoadMasterDictionary()
        {
            // The TSV is expected in the same folder as the plugin assembly.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string tsvPath = Path.Combine(dir, "combolands_ja_master.tsv");
            
            if (!File.Exists(tsvPath))
            {
                Log.LogError($"Master TSV not found at: {tsvPath}");
                // A missing file leaves both dictionaries empty, and every patch then leaves text
                // unchanged.
                return;
            }
            
            var lines = File.ReadAllLines(tsvPath, Encoding.UTF8);
            int count = 0;
            
            foreach (var line in lines)
            {
                if (string.IsNullOrEmpty(line)) continue;
                
                var parts = line.Split('\t');
                // Each row needs key, English and Japanese columns; extra columns are ignored and
                // shorter rows are skipped.
                if (parts.Length < 3) continue;
                
                string key = parts[0].Trim();
                // The two-character sequence backslash-n in the file becomes a real newline in
                // both texts.
                string en = parts[1].Replace("\\n", "\n");
                string ja = parts[2].Replace("\\n", "\n");
                
                // Rows whose key starts with __HARDCODED_ stay out of KeyToJa, but their English
                // column still feeds EnToJa for text that has no key.
                if (!key.StartsWith("__HARDCODED_"))
                {
                    // Text for StringProcessor keys is chunked once at load time so flow layout
                    // receives it already split.
                    if (key.StartsWith("StringProcessor."))
                    {
                        KeyToJa[key] = TokenizeJaForFlowText(ja);
                    }
                    else
                    {
                        KeyToJa[key] = ja;
                    }
                }
                
                if (!string.IsNullOrEmpty(en))
                {
                    // A later row with the same English text overwrites an earlier one, but the
                    // trimmed alias is only added when absent, so an exact entry for "Play" is
                    // never replaced by the alias made from " Play ".
                    EnToJa[en] = ja;
                    string trimmed = en.Trim();
                    if (!EnToJa.ContainsKey(trimmed))
                    {
                        EnToJa[trimmed] = ja;
                    }
                }
                // Counts every row with at least three columns, hardcoded ones included, so it can
                // differ from both dictionary sizes.
                count++;
            }
            
            Log.LogInfo($"Loaded {count} Japanese dictionary entries ({KeyToJa.Count} keys, {EnToJa.Count} strings).");
        }
        
        /// <summary>
        /// Turns Japanese text into space-separated tokens of about two characters, keeping tags,
        /// placeholders and trailing punctuation intact. For example, 決定する、はい becomes the chunks 決,
        /// 定, す, る、, は, い, which are grouped into 決定 する、 はい. Empty input is returned unchanged, and
        /// whitespace-only input yields an empty string.
        /// </summary>
        public static string TokenizeJaForFlowText(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            
            // Replace newlines with spaces so text stays on a single continuous line
            s = s.Replace("\r", "").Replace("\n", " ");
            
            // Clean up tag spacing (e.g. "{ [tapIcon] }" -> "{[tapIcon]}")
            s = Regex.Replace(s, @"\{\s+", "{");
            s = Regex.Replace(s, @"\s+\}", "}");
            
            // The captured tags, @ markers and bold runs appear as their own elements between the
            // plain-text segments.
            string[] segments = TagOrBreakRegex.Split(s);
            var tokens = new List<string>();
            
            foreach (var segment in segments)
            {
                if (string.IsNullOrEmpty(segment)) continue;
                
                string trimmedSeg = segment.Trim();
                if (string.IsNullOrEmpty(trimmedSeg)) continue;
                
                // If it is exactly a tag or break marker, keep as one single token
                if (TagOrBreakRegex.IsMatch(trimmedSeg) && TagOrBreakRegex.Match(trimmedSeg).Value == trimmedSeg)
                {
                    tokens.Add(trimmedSeg);
                    continue;
                }
                
                // Every whitespace-separated word that is not a placeholder is cut into character
                // pairs, whatever script it is in.
                string[] rawTokens = trimmedSeg.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var raw in rawTokens)
                {
                    // A word containing a numeric placeholder is kept whole so the placeholder
                    // survives later formatting.
                    if (PlaceHolderRegex.IsMatch(raw))
                    {
                        tokens.Add(raw);
                        continue;
                    }
                    
                    // Safe Kinsoku & Short-Phrase Shaping segmentation:
                    // 1. Split at Japanese punctuation.
                    // 2. Group tokens in chunks of 2-character words.
                    var chunks = new List<string>();
                    int j = 0;
                    while (j < raw.Length)
                    {
                        var chunk = new StringBuilder();
                        // An opening brace is glued to the character after it, so it never becomes
                        // a token by itself.
                        if (raw[j] == '{')
                        {
                            chunk.Append('{');
                            j++;
                        }
                        if (j < raw.Length)
                        {
                            chunk.Append(raw[j]);
                            j++;
                        }
                        // Append all subsequent small kana modifiers
                        while (j < raw.Length && "、。：:）」』)｝}・ーっッゃゅょャュョ".IndexOf(raw[j]) >= 0)
                        {
                            chunk.Append(raw[j]);
                            j++;
                        }
                        chunks.Add(chunk.ToString());
                    }
                    
                    var group = new StringBuilder();
                    int count = 0;
                    foreach (var c in chunks)
                    {
                        group.Append(c);
                        count++;
                        // Close group if punctuation or 2-character cap reached
                        bool hasPunct = false;
                        for (int k = 0; k < c.Length; k++)
                        {
                            // Only commas, periods, colons and closing parentheses end a group
                            // early; closing brackets and small kana attach without ending it.
                            if ("、。：:）)".IndexOf(c[k]) >= 0)
                            {
                                hasPunct = true;
                                break;
                            }
                        }
                        // A group closes after two chunks or at a chunk holding ending
                        // punctuation; for example, the chunks す and る、 close as する、 on the second
                        // chunk.
                        if (count >= 2 || hasPunct)
                        {
                            tokens.Add(group.ToString());
                            group.Clear();
                            count = 0;
                        }
                    }
                    // A trailing single chunk left after the pairing becomes a token of its own.
                    if (group.Length > 0)
                    {
                        tokens.Add(group.ToString());
                    }
                }
            }
            
            // End token joining with spaces to keep words separated in FlowTextBlock wrapping
            return string.Join(" ", tokens);
        }
        
        // =========================
        // HARMONY PATCHES
        // =========================
        
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LocalizedStringAsset), "GetText")]
        public static void LocalizedStringAsset_GetText_Postfix(LocalizedStringAsset __instance, ref string __result)
        {
            string jaVal;
            // The asset's key is tried first; a key match replaces the result whatever English
            // text the game produced.
            if (__instance != null && !string.IsNullOrEmpty(__instance.Key))
            {
                if (KeyToJa.TryGetValue(__instance.Key, out jaVal))
                {
                    __result = jaVal;
                    return;
                }
            }
            // Without a key match, the English result is looked up exact, then trimmed; unknown
            // text passes through untouched.
            if (!string.IsNullOrEmpty(__result))
            {
                if (EnToJa.TryGetValue(__result, out jaVal) || EnToJa.TryGetValue(__result.Trim(), out jaVal))
                {
                    __result = jaVal;
                }
            }
        }
        
        [HarmonyPatch(typeof(LocalizedString), "GetText")]
        [HarmonyPostfix]
        public static void LocalizedString_GetText_Postfix(ref string __result)
        {
            // No key is available on this path, so only the English-text lookup applies.
            if (!string.IsNullOrEmpty(__result))
            {
                string jaVal;
                if (EnToJa.TryGetValue(__result, out jaVal) || EnToJa.TryGetValue(__result.Trim(), out jaVal))
                {
                    __result = jaVal;
                }
            }
        }
        
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Entities.Data.StringProcessor), "GetProcessedString")]
        public static void StringProcessor_GetProcessedString_Prefix(ref string rawStr)
        {
            // Changing the ref argument in a prefix means the original method receives and
            // processes the Japanese text.
            if (string.IsNullOrEmpty(rawStr)) return;
            
            string jaVal;
            // Unlike the key path, which chunks at load time, this value is chunked here on every
            // call.
            if (EnToJa.TryGetValue(rawStr, out jaVal) || EnToJa.TryGetValue(rawStr.Trim(), out jaVal))
            {
                rawStr = jaVal;
                
                // Only translated text is split into chunks; untranslated English keeps its words.
                // Only characters from the punctuation and small-kana lists stay glued to the
                // character before them.
                rawStr = TokenizeJaForFlowText(rawStr);
            }
        }
        
        [HarmonyPatch(typeof(FlowTextBlock), "AppendString")]
        [HarmonyPrefix]
        public static void FlowTextBlock_AppendString_Prefix(FlowTextBlock __instance)
        {
            // Runs before every append, so spacing is forced down again even if something restores
            // it between calls.
            if (__instance == null) return;
            
            // Force item spacing override via reflection to compact Japanese width
            if (flowItemSpacingField != null)
            {
                // Values above 1 are lowered to 1, while 0 and 1 are left as they are.
                int currentSpacing = (int)flowItemSpacingField.GetValue(__instance);
                if (currentSpacing > 1)
                {
                    flowItemSpacingField.SetValue(__instance, 1);
                }
            }
            
            // Also scale spacingX dynamically
            if (__instance.CurrentLayoutGroup != null && __instance.CurrentLayoutGroup.SpacingX > 1.0f)
            {
                __instance.CurrentLayoutGroup.SpacingX = 1.0f;
            }
        }
        
        [HarmonyPrefix]
        [HarmonyPatch(typeof(TMP_Text), "text", MethodType.Setter)]
        public static void TMP_Text_set_text_Prefix(ref string value)
        {
            // Every TMP text assignment is checked, so exact dictionary English is replaced even
            // in text that never went through localization; values set here are not chunked.
            if (string.IsNullOrEmpty(value)) return;
            
            string jaVal;
            if (EnToJa.TryGetValue(value, out jaVal) || EnToJa.TryGetValue(value.Trim(), out jaVal))
            {
                value = jaVal;
            }
        }
        
        // =========================
        // REALTIME UPDATER & FONT INJECTION
        // =========================
        
        private void RefreshAllExistingSceneTexts()
        {
            try
            {
                // SetText is found by name; if it is missing, nothing is refreshed, and any
                // exception raised by the invocations below is swallowed.
                var setTextMethod = typeof(LocalizedTextMeshProUGUI).GetMethod("SetText", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                if (setTextMethod == null) return;
                
                var allLocalized = Resources.FindObjectsOfTypeAll<LocalizedTextMeshProUGUI>();
                foreach (var tmp in allLocalized)
                {
                    if (tmp != null)
                    {
                        setTextMethod.Invoke(tmp, null);
                    }
                }
            }
            catch { }
        }
        
        private void EnsureFontsAndMaterials()
        {
            try
            {
                // FindObjectsOfTypeAll also returns loaded assets that are not in the scene. The
                // first font with a material and shader serves only as a readiness check: until
                // one exists, nothing is created.
                var existingFonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                TMP_FontAsset nativeFont = null;
                
                foreach (var f in existingFonts)
                {
                    if (f != null && f.material != null && f.material.shader != null)
                    {
                        nativeFont = f;
                        break;
                    }
                }
                
                if (nativeFont == null) return;
                
                // Generate Japanese Font Asset if not exists
                if (jpFontAsset == null)
                {
                    // The three system font files are tried in order, and the first that yields an
                    // asset is used.
                    string[] fontPaths = {
                        @"C:\Windows\Fonts\meiryo.ttc",
                        @"C:\Windows\Fonts\msgothic.ttc",
                        @"C:\Windows\Fonts\YuGothM.ttc"
                    };
                    
                    foreach (string fontPath in fontPaths)
                    {
                        if (File.Exists(fontPath))
                        {
                            try
                            {
                                // Face index 0, sampling size 28, padding 1, SDF anti-aliased
                                // glyphs and a 1024 by 1024 atlas.
                                jpFontAsset = TMP_FontAsset.CreateFontAsset(fontPath, 0, 28, 1, GlyphRenderMode.SDFAA, 1024, 1024);
                                if (jpFontAsset != null) break;
                            }
                            catch { }
                        }
                    }
                    
                    if (jpFontAsset == null)
                    {
                        try
                        {
                            // If no file works, the font is requested by family and style name
                            // from the operating system.
                            jpFontAsset = TMP_FontAsset.CreateFontAsset("Meiryo", "Regular", 28);
                        }
                        catch { }
                    }
                    
                    if (jpFontAsset != null)
                    {
                        jpFontAsset.name = "Native_Japanese_TMP_Fallback_v2";
                        // Keeps the asset alive across scene loads so the fallback lists and the
                        // static field stay valid.
                        UnityEngine.Object.DontDestroyOnLoad(jpFontAsset);
                        
                        // Fix vertical baseline drift for Japanese fonts!
                        FaceInfo info = jpFontAsset.faceInfo;
                        // Metrics are set relative to point size; at 28 this gives a lineHeight of
                        // 29.4, ascent 23.8, cap 21, mean 15.4 and descent -4.2.
                        info.scale = 0.72f;
                        if (info.pointSize > 0)
                        {
                            info.lineHeight = info.pointSize * 1.05f;
                            info.ascentLine = info.pointSize * 0.85f;
                            info.capLine = info.pointSize * 0.75f;
                            info.meanLine = info.pointSize * 0.55f;
                            info.descentLine = -info.pointSize * 0.15f;
                        }
                        jpFontAsset.faceInfo = info;
                        
                        // Fix underlay on the Japanese asset's material
                        FixUnderlayMaterial(jpFontAsset.material);
                        
                        Log.LogInfo("Created Japanese TMP_FontAsset with scale=0.72 and compact lineHeight!");
                    }
                }
                
                // If every attempt failed, creation is retried on the next half-second sweep.
                if (jpFontAsset == null) return;
                
                // Add to all current font assets
                foreach (var font in existingFonts)
                {
                    // The Japanese asset is skipped so it is never its own fallback, and fonts
                    // loaded later are picked up by later sweeps.
                    if (font == null || font == jpFontAsset || patchedFonts.Contains(font)) continue;
                    if (font.fallbackFontAssetTable == null) font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    if (!font.fallbackFontAssetTable.Contains(jpFontAsset))
                        font.fallbackFontAssetTable.Add(jpFontAsset);
                    patchedFonts.Add(font);
                }
                
                // Fix active submeshes
                var submeshes = Resources.FindObjectsOfTypeAll<TMP_SubMeshUI>();
                foreach (var submesh in submeshes)
                {
                    // Only submeshes drawing glyphs from the Japanese fallback have their
                    // materials adjusted.
                    if (submesh == null || submesh.fontAsset != jpFontAsset) continue;
                    FixUnderlayMaterial(submesh.sharedMaterial);
                    // The shared and rendering materials can be different objects, so both are
                    // adjusted.
                    FixUnderlayMaterial(submesh.materialForRendering);
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Pulls extreme underlay values toward zero. A Y offset of -0.5 becomes -0.2 while -0.22
        /// stays; an X offset of 0.4 becomes 0.2 and -0.3 becomes -0.2; a dilation of 0.3 becomes
        /// 0.
        /// </summary>
        private void FixUnderlayMaterial(Material mat)
        {
            if (mat == null) return;
            int instanceId = mat.GetInstanceID();
            if (patchedMaterials.Contains(instanceId)) return;
            
            if (mat.HasProperty("_UnderlayOffsetY"))
            {
                float offsetY = mat.GetFloat("_UnderlayOffsetY");
                if (offsetY < -0.25f)
                {
                    mat.SetFloat("_UnderlayOffsetY", -0.2f);
                }
            }
            
            if (mat.HasProperty("_UnderlayOffsetX"))
            {
                float offsetX = mat.GetFloat("_UnderlayOffsetX");
                if (Mathf.Abs(offsetX) > 0.25f)
                {
                    mat.SetFloat("_UnderlayOffsetX", Mathf.Clamp(offsetX, -0.2f, 0.2f));
                }
            }
            
            if (mat.HasProperty("_UnderlayDilate"))
            {
                float dilation = mat.GetFloat("_UnderlayDilate");
                if (dilation > 0.1f)
                {
                    mat.SetFloat("_UnderlayDilate", 0.0f);
                }
            }
            
            // The ID is recorded even when no property changed, so the material is not inspected
            // again.
            patchedMaterials.Add(instanceId);
        }
    }
}
