/*
 * Shows catalogue tooltips as literal text. After the game refreshes a tooltip, a postfix finds
 * the "Topic" and "Text" labels under any UITooltip that carries a marked component. It turns rich
 * text off on them and writes the stored strings. The labels and their earlier flags are kept in
 * static fields until the next refresh or an outside Restore call puts the flags back.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ZalraRia.Hex.Runtime
{
    internal sealed class HexCatalogLiteralTooltip : UnityEngine.MonoBehaviour
    {
        // Catalogue names are literal data; keep native rich-text delimiters visible.
        internal bool Literal;
        internal string Topic = "";
        internal string Detail = "";
        private static TMP_Text topicOwned;
        private static TMP_Text detailOwned;
        private static bool topicBefore;
        private static bool detailBefore;

        /// <summary>
        /// Only turns a flag back on while it is still off, so a label that something else has
        /// changed since keeps that setting. The references are cleared in every case, so a second
        /// call does nothing.
        /// </summary>
        internal static void Restore()
        {
            if (topicOwned != null && !topicOwned.richText) topicOwned.richText = topicBefore;
            if (detailOwned != null && !detailOwned.richText) detailOwned.richText = detailBefore;
            detailOwned = null;
            topicOwned = null;
        }

        [HarmonyPatch(typeof(UITooltip), "UpdateTextElements")]
        private static class NativeText
        {
            private static void Prefix()
            {
                // Runs before every refresh, so a label reused for a plain tooltip gets its old
                // setting back before the game writes to it.
                Restore();
            }

            private static void Postfix(UITooltip __instance, GameObject ___m_tooltip)
            {
                var mark = __instance == null ? null : __instance.GetComponent<HexCatalogLiteralTooltip>();
                if (mark == null || !mark.Literal || ___m_tooltip == null) return;
                var topic = Utils.FindChild(___m_tooltip.transform, "Topic", Utils.IterativeSearchType.DepthFirst)
                    ?.GetComponent<TMP_Text>();
                var detail = Utils.FindChild(___m_tooltip.transform, "Text", Utils.IterativeSearchType.DepthFirst)
                    ?.GetComponent<TMP_Text>();
                if (topic != null)
                {
                    // The old flag is saved before it is cleared. If it were saved after, it would
                    // record false and Restore would leave rich text off.
                    topicOwned = topic; topicBefore = topic.richText; topic.richText = false; topic.text = mark.Topic;
                }
                if (detail != null)
                {
                    detailOwned = detail; detailBefore = detail.richText; detail.richText = false; detail.text = mark.Detail;
                }
            }
        }
    }
}
