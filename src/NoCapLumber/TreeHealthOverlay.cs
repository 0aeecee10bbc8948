/*
 * Draws a small screen-space health bar for one networked target, lasting one second after each
 * Show call. The overlay is a single lazily created instance. Show builds the UI once, records the
 * target and the maximum health, and pushes the hide deadline forward. Each frame, Update reads
 * health from the target's ZDO, sizes and colours the fill bar, and hides the box once the target
 * is gone, the time has run out or TreeHealthUiPatch.IsUiEnabled returns false. If the target or
 * its ZDO can't be read, the health falls back to the last value that was read.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NoCapLumber
{
    internal sealed class TreeHealthOverlay : MonoBehaviour
    {
        private const float BoxWidth = 75f;
        private const float BoxHeight = 18.75f;
        /// <summary>
        /// These are anchor fractions of the canvas, so the box centre stays at the same relative
        /// screen point at any resolution.
        /// </summary>
        private const float BoxX = 0.5235f;
        private const float BoxY = 0.4835f;
        /// <summary>
        /// Each Show call resets the deadline to this many seconds after the call, so repeated hits
        /// keep the bar up.
        /// </summary>
        private const float DisplayDurationSeconds = 1f;

        private static TreeHealthOverlay _instance;
        private ZNetView _target;
        private float _hideAt;
        /// <summary>
        /// This is never below 1 (see Show), so the ratio in Update never divides by zero.
        /// </summary>
        private float _maxHealth = 1f;
        /// <summary>
        /// ReadCurrentHealth returns this value when the target or its ZDO can't be read.
        /// </summary>
        private float _lastKnownHealth = 1f;
        private RectTransform _boxRoot;
        private RectTransform _colorRoot;
        private Image _colorImage;

        /// <summary>
        /// The instance is created on first access and kept across scene loads. If it was
        /// destroyed, Unity's overloaded null check makes the getter build a new one.
        /// </summary>
        private static TreeHealthOverlay Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                GameObject go = new GameObject("NoCapLumber.TreeHealthOverlay");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<TreeHealthOverlay>();
                return _instance;
            }
        }

        public static void Show(ZNetView target, float maxHealth)
        {
            if (target == null)
            {
                return;
            }

            TreeHealthOverlay overlay = Instance;
            overlay.EnsureUi();
            overlay._target = target;
            // For example, a maxHealth of 0 or -5 becomes 1, so the ratio in Update stays finite.
            overlay._maxHealth = Mathf.Max(1f, maxHealth);
            // This runs after _maxHealth is set, so the clamp inside ReadCurrentHealth uses the
            // new maximum.
            overlay._lastKnownHealth = overlay.ReadCurrentHealth();
            overlay._hideAt = Time.time + DisplayDurationSeconds;
        }

        private void Update()
        {
            // Until the first Show there is no UI to update.
            if (_boxRoot == null)
            {
                return;
            }

            if (_target == null || Time.time > _hideAt || !TreeHealthUiPatch.IsUiEnabled())
            {
                SetVisible(false);
                return;
            }

            _lastKnownHealth = ReadCurrentHealth();
            // For example, health 40 of max 160 gives a ratio of 0.25: the fill is 18.75 wide and
            // uses the low-health colour.
            float ratio = Mathf.Clamp01(_lastKnownHealth / _maxHealth);
            UpdateHealthColorFill(ratio);
            SetVisible(true);
        }

        private float ReadCurrentHealth()
        {
            if (_target == null || !_target.IsValid())
            {
                return _lastKnownHealth;
            }

            ZDO zdo = _target.GetZDO();
            if (zdo == null)
            {
                return _lastKnownHealth;
            }

            // A ZDO with no stored health returns _maxHealth, which shows a full bar. The result
            // is kept within 0 to _maxHealth.
            return Mathf.Clamp(zdo.GetFloat(ZDOVars.s_health, _maxHealth), 0f, _maxHealth);
        }

        private void EnsureUi()
        {
            if (_boxRoot != null)
            {
                return;
            }

            GameObject canvasObject = new GameObject("NoCapLumber.TreeHealthCanvas");
            canvasObject.transform.SetParent(transform, false);

            Canvas canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this overlay above screen-space canvases that have a
            // lower order.
            canvas.sortingOrder = 1200;

            CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A value of 0.5 weighs width and height equally against the 1920x1080 reference when
            // scaling.
            scaler.matchWidthOrHeight = 0.5f;

            GameObject boxObject = new GameObject("BoxRoot");
            boxObject.transform.SetParent(canvasObject.transform, false);
            _boxRoot = boxObject.AddComponent<RectTransform>();
            _boxRoot.anchorMin = new Vector2(BoxX, BoxY);
            _boxRoot.anchorMax = new Vector2(BoxX, BoxY);
            _boxRoot.pivot = new Vector2(0.5f, 0.5f);
            _boxRoot.sizeDelta = new Vector2(BoxWidth, BoxHeight);
            _boxRoot.anchoredPosition = Vector2.zero;

            GameObject colorRootObject = new GameObject("ColorRoot");
            colorRootObject.transform.SetParent(boxObject.transform, false);
            _colorRoot = colorRootObject.AddComponent<RectTransform>();
            _colorRoot.anchorMin = new Vector2(0f, 0f);
            // Anchoring at the left edge with a left pivot, stretched to full height, makes width
            // changes shrink the fill toward the left.
            _colorRoot.anchorMax = new Vector2(0f, 1f);
            _colorRoot.pivot = new Vector2(0f, 0.5f);
            _colorRoot.anchoredPosition = Vector2.zero;
            _colorRoot.sizeDelta = new Vector2(BoxWidth, 0f);

            _colorImage = colorRootObject.AddComponent<Image>();
            _colorImage.raycastTarget = false;
            _colorImage.color = GetHealthColor(1f);

            // The box starts hidden, and Update shows it on the next frame that passes its checks.
            SetVisible(false);
        }
        private static Color GetHealthColor(float ratio)
        {
            // The ratio is split into thirds. Exactly 1/3 counts as mid and exactly 2/3 as high.
            if (ratio < (1f / 3f))
            {
                return NoCapLumberPlugin._treeHealthLowHpColor.Value;
            }

            if (ratio < (2f / 3f))
            {
                return NoCapLumberPlugin._treeHealthMidHpColor.Value;
            }

            return NoCapLumberPlugin._treeHealthHighHpColor.Value;
        }

        private void UpdateHealthColorFill(float ratio)
        {
            if (_colorRoot == null || _colorImage == null)
            {
                return;
            }

            float clampedRatio = Mathf.Clamp01(ratio);
            _colorImage.color = GetHealthColor(clampedRatio);
            // The width is set relative to the current anchors, so a ratio of 0 leaves an empty
            // bar and 1 fills all of BoxWidth.
            _colorRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, BoxWidth * clampedRatio);
        }

        private void SetVisible(bool visible)
        {
            // SetActive is called only when the state actually changes.
            if (_boxRoot != null && _boxRoot.gameObject.activeSelf != visible)
            {
                _boxRoot.gameObject.SetActive(visible);
            }
        }
    }
}
