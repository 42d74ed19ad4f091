/*
 * Turns an available width into a column count, card size, row height and font sizes for the
 * character grid; Calculate replaces the single-column defaults. Widths up to 480 px count as
 * mobile, where the minimum card width scales with screen density, while wider layouts use fixed
 * breakpoints.
 */
using UnityEngine;

namespace BridaDor.Demo
{
    public class ResponsiveLayout
    {
        public const float CARD_MIN_WIDTH = 220f;
        public const float CARD_MAX_WIDTH = 280f;
        public const float GAP = 12f;
        private const float CARD_ASPECT = 1.45f;
        private const float CARD_MIN_WIDTH_MOBILE_DP = 150f;

        public int Columns { get; private set; } = 1;
        public float CardWidth { get; private set; } = CARD_MIN_WIDTH;
        public float CardHeight { get; private set; } = CARD_MIN_WIDTH * CARD_ASPECT;
        public float NameFontSize { get; private set; } = 14f;
        public float ButtonFontSize { get; private set; } = 14f;
        public float FixedItemHeight { get; private set; } = (CARD_MIN_WIDTH * CARD_ASPECT) + GAP;

        public void Calculate(float width, float height, SafeAreaUtility.Padding padding)
        {
            float totalW = Mathf.Max(0f, width - padding.left - padding.right);
            
            float minW_dp = DpToPixels(CARD_MIN_WIDTH_MOBILE_DP);
            
            bool isMobile = totalW <= 480f;

            // Example at 160 dpi with width 400: the minimum is 150, columns floor(412 / 162) = 2,
            // width (400 − 12) / 2 = 194, height 281.3, row 293.3. At width 1000 there are 3
            // columns, and (1000 − 24) / 3 = 325.3 is clamped to 280.
            if (isMobile)
            {
                Columns = Mathf.Max(1, Mathf.FloorToInt((totalW + GAP) / (minW_dp + GAP)));
            }
            else
            {
                if (totalW <= 768f) Columns = 2;
                else if (totalW <= 1024f) Columns = 3;
                else if (totalW <= 1440f) Columns = 4;
                else Columns = Mathf.Max(1, Mathf.FloorToInt((totalW + GAP) / (CARD_MIN_WIDTH + GAP)));
            }

            float calcMin = isMobile ? minW_dp : 120f;
            CardWidth = Mathf.Clamp((totalW - GAP * (Columns - 1)) / Columns, calcMin, CARD_MAX_WIDTH);
            CardHeight = CardWidth * CARD_ASPECT;
            FixedItemHeight = CardHeight + GAP;

            NameFontSize = Mathf.Clamp(CardWidth / 12f, 12f, 22f);
            ButtonFontSize = Mathf.Clamp(CardWidth / 14f, 11f, 20f);
        }

        private static float DpToPixels(float dp)
        {
            float dpi = Screen.dpi;
            // Screen.dpi is 0 when unknown; at the 160 dpi baseline one dp equals one pixel.
            if (dpi <= 0f) dpi = 160f;
            return dp * dpi / 160f;
        }
    }
}
