using System.Globalization;
using Pockets.Api;
using Pockets.Net;
using TMPro;
using UnityEngine;

namespace Pockets.Ui
{
    /// <summary>
    /// Dresses a bought inventory spot as a pocket slot: shows the stored valuable's picture
    /// instead of a coin and adds its current dollar value.
    /// </summary>
    internal sealed class PocketSlotView : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time drives this interval, so the label keeps updating while the time scale is
        /// zero.
        /// </summary>
        private const float LabelRefreshSeconds = 0.25f;

        private InventorySpot spot;
        private TextMeshProUGUI valueLabel;
        private float nextLabelRefresh;

        /// <summary>
        /// One view per spot: later calls return the component already there.
        /// </summary>
        internal static PocketSlotView GetOrAdd(InventorySpot spot)
        {
            PocketSlotView view = spot.GetComponent<PocketSlotView>();
            if (view == null)
            {
                view = spot.gameObject.AddComponent<PocketSlotView>();
            }
            return view;
        }

        private void Awake()
        {
            // The view lives on the spot's own object, which GetOrAdd ensures.
            spot = GetComponent<InventorySpot>();
        }

        // Refreshes the value label a few times a second so changes to the valuable's
        // current value show up.
        private void Update()
        {
            if (Time.unscaledTime < nextLabelRefresh)
            {
                return;
            }
            nextLabelRefresh = Time.unscaledTime + LabelRefreshSeconds;

            ValuableObject valuable = CurrentValuable();
            // An emptied pocket's label is not hidden here; Refresh does that.
            if (valuable != null)
            {
                ShowLabel(valuable);
            }
        }

        /// <summary>
        /// Sets both the icon and the label, while Update only touches the label. Get returns the
        /// generic icon until Ensure has cached a picture for this valuable.
        /// </summary>
        internal void Refresh()
        {
            ValuableObject valuable = CurrentValuable();
            if (valuable == null)
            {
                HideLabel();
                return;
            }

            spot.SetEmoji(ValuableIconRenderer.Get(valuable.gameObject));
            ShowLabel(valuable);
        }

        private ValuableObject CurrentValuable()
        {
            if (spot == null || !SemiFunc.RunIsLevel())
            {
                return null;
            }

            int playerKey = PlayerKeys.Local();
            // NoPlayer means there is no local player key yet.
            if (playerKey == PlayerKeys.NoPlayer)
            {
                return null;
            }

            PlayerPockets pockets = PocketsApi.Find(playerKey);
            int slot = spot.inventorySpotIndex;
            // The spot index can fall outside the pockets array, so it is checked before indexing.
            if (pockets == null || slot < 0 || slot >= pockets.Valuables.Length)
            {
                return null;
            }

            return pockets.Valuables[slot];
        }

        private void ShowLabel(ValuableObject valuable)
        {
            // Checked on every refresh, so a settings change or another mod's requirement shows
            // within a quarter second.
            if (!ConfigurationController.ShowSlotValue)
            {
                HideLabel();
                return;
            }

            TextMeshProUGUI label = EnsureLabel();
            if (label == null)
            {
                return;
            }

            label.text = FormatValue(valuable.dollarValueCurrent);
            label.enabled = true;
        }

        private void HideLabel()
        {
            if (valueLabel != null)
            {
                valueLabel.enabled = false;
            }
        }

        // A copy of the game's own label (spot.noItem), placed beside it under the same parent.
        private TextMeshProUGUI EnsureLabel()
        {
            if (valueLabel != null)
            {
                return valueLabel;
            }

            // With no template no label is made. valueLabel then stays null, and the next call
            // tries again.
            TextMeshProUGUI template = spot.noItem;
            if (template == null)
            {
                return null;
            }

            // Created once and reused. Sharing the template's parent keeps it inside the slot's
            // layout.
            valueLabel = Instantiate(template, template.transform.parent);
            valueLabel.name = "PocketValue";
            valueLabel.alignment = TextAlignmentOptions.Center;
            valueLabel.enableAutoSizing = false;
            valueLabel.textWrappingMode = TextWrappingModes.NoWrap;
            valueLabel.overflowMode = TextOverflowModes.Overflow;
            // Relative to the template label's own size.
            valueLabel.fontSize = template.fontSize * 0.55f;
            valueLabel.color = Color.white;
            valueLabel.raycastTarget = false;
            valueLabel.outlineWidth = 0.3f;
            valueLabel.outlineColor = new Color32(0, 0, 0, 255);

            // Sits just above the bottom edge of the inventory icon, read from the
            // icon's live geometry.
            if (spot.inventoryIcon != null)
            {
                RectTransform iconRect = spot.inventoryIcon.rectTransform;
                // The gap scales with the label: a template font of 20 gives a label of 11 and a
                // gap of 7.7.
                float gap = valueLabel.fontSize * 0.7f;
                // yMin is the icon's bottom edge relative to its pivot. For a centred icon at (0,
                // 0) that is 100 tall, yMin is -50, so the label sits at y = -42.3.
                valueLabel.rectTransform.anchoredPosition = iconRect.anchoredPosition + new Vector2(0f, iconRect.rect.yMin + gap);
            }

            return valueLabel;
        }

        /// <summary>
        /// 2849 shows as "$2.8K", while 999.6 rounds to "$1000". The invariant culture keeps the
        /// decimal point whatever the locale.
        /// </summary>
        private static string FormatValue(float value)
        {
            // Thousands are shortened ($2.8K) to fit the slot.
            if (value >= 1000f)
            {
                return "$" + (value / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "K";
            }
            return "$" + value.ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
