/*
 * Draws a label over each of up to 24 living creatures within 40 units of the local player,
 * nearest first, on a screen-space overlay canvas that Tick builds on first use. Whenever the esp
 * setting is off, the UI is not allowed, no font is loaded or the Reveal category is denied, Tick
 * calls Reset to tear everything down, and the next allowed Tick rebuilds the canvas. Labels are
 * pooled in a list that only grows. Labels not needed in a tick are hidden, not destroyed, and
 * Reset empties the pool together with the canvas.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Hex.Runtime.Native;

/// <summary>
/// The esp setting: a label over each creature near the local player with its name, level, health
/// and distance, on an overlay canvas of its own.
/// </summary>
internal static class HexEsp
{
    private const float Radius = 40f;
    private const int MaximumLabels = 24;
    private static GameObject? root;
    private static readonly List<TMP_Text> labels = new();

    internal static void Tick()
    {
        Player local = Player.m_localPlayer;
        if (!HexMovement.On(local, "esp") || !CyribexHeadless.AllowsUi || KitCanvas.Font == null ||
            !CyribexMischief.Decide(Plugin.Guid, MischiefCategory.Reveal).Allowed)
        {
            Reset();
            return;
        }
        if (root == null)
        {
            // Unity reports a destroyed root as null, so the pool may still hold labels from a
            // canvas destroyed outside Reset; they are dropped before a new canvas is made.
            labels.Clear();
            root = new GameObject("HexEsp", typeof(RectTransform));
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 5;
        }
        Vector3 center = local.transform.position;
        // Each distance is measured once and reused for the radius test, the sort, the 24-label
        // cap and the label text.
        List<(Character Actor, float Distance)> near = Character.GetAllCharacters()
            .Where(actor => actor != null && actor != local && !actor.IsDead())
            .Select(actor => (actor, Vector3.Distance(center, actor.transform.position)))
            .Where(pair => pair.Item2 <= Radius).OrderBy(pair => pair.Item2).Take(MaximumLabels).ToList();
        Camera view = Camera.main;
        for (int index = 0; index < near.Count; index++)
        {
            if (labels.Count <= index)
                labels.Add(KitCanvas.Text((RectTransform)root.transform, "Esp" + index, "", 14, Color.white, TextAlignmentOptions.Center));
            TMP_Text label = labels[index];
            Character actor = near[index].Actor;
            label.text = HexText.Format("esp_label", actor.GetHoverName(), actor.GetLevel(),
                Mathf.CeilToInt(actor.GetHealth()), Mathf.CeilToInt(actor.GetMaxHealth()), Mathf.RoundToInt(near[index].Distance));
            // Over the creature's head; without a camera the labels are stacked in a list.
            if (view == null)
            {
                label.rectTransform.anchoredPosition = new Vector2(0f, -20f * index);
                label.gameObject.SetActive(true);
                continue;
            }
            Vector3 point = view.WorldToScreenPoint(actor.transform.position + Vector3.up * 2f);
            label.rectTransform.position = new Vector3(point.x, point.y, 0f);
            // A point behind the camera has a negative z, so its label is hidden rather than drawn
            // mirrored on screen.
            label.gameObject.SetActive(point.z > 0f);
        }
        for (int index = near.Count; index < labels.Count; index++) labels[index].gameObject.SetActive(false);
    }

    internal static void Reset()
    {
        if (root != null) KitUnity.Retire(root);
        root = null;
        labels.Clear();
    }
}
