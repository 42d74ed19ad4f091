/*
 * Reports the screen safe area as insets from each edge. An instance in the scene polls
 * Screen.safeArea every frame and raises the static SafeAreaChanged event at start and whenever
 * the rect changes, and Apply turns the insets into root padding.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace BridaDor.Demo
{
    public class SafeAreaUtility : MonoBehaviour
    {
        public struct Padding
        {
            public float left, right, top, bottom;
        }

        public static event System.Action<Padding> SafeAreaChanged;
        private Rect lastSafe;

        void Start()
        {
            lastSafe = Screen.safeArea;
            SafeAreaChanged?.Invoke(GetSafeAreaPadding());
        }

        void Update()
        {
            if (Screen.safeArea != lastSafe)
            {
                lastSafe = Screen.safeArea;
                SafeAreaChanged?.Invoke(GetSafeAreaPadding());
            }
        }

        public static Padding GetSafeAreaPadding()
        {
            // Screen.safeArea is measured from the bottom-left, so bottom is yMin and top is the
            // height above yMax; e.g. a height of 2400 with yMax 2340 gives top 60.
            var r = Screen.safeArea;
            return new Padding
            {
                left = r.xMin,
                right = Screen.width - r.xMax,
                bottom = r.yMin,
                top = Screen.height - r.yMax
            };
        }

        public static void Apply(VisualElement root, Padding pad)
        {
            root.style.paddingLeft = pad.left;
            root.style.paddingRight = pad.right;
            root.style.paddingTop = pad.top;
            root.style.paddingBottom = pad.bottom;
        }
    }
}
