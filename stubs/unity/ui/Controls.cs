// Stand-in for Unity UI's controls: Selectable, Button (onClick), Slider (range, clamped value, change
// event, driving its fill and handle anchors) and DefaultControls, which builds a slider or a button
// with Unity's default child objects and sizes. Host.Ui plays the pointer.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

/// <summary>
/// Selectable, Button and Slider keep only state: the interactable check, the click event, and the
/// slider's value and anchor layout. DefaultControls builds each control's default hierarchy
/// through Element, which parents every new object before giving it a RectTransform.
/// </summary>
public class Selectable : UIBehaviour
{
    public bool interactable { get; set; } = true;

    // Interactable itself and not switched off by a CanvasGroup above it.
    public bool IsInteractable()
    {
        if (!interactable) return false;
        foreach (var group in CanvasGroup.Above(transform))
            if (!group.interactable) return false;
        return true;
    }

    internal override void OnAttached() => RectTransform.Require(gameObject);
}

public class Button : Selectable
{
    public class ButtonClickedEvent : UnityEvent { }

    public ButtonClickedEvent onClick { get; set; } = new();
}

public class Slider : Selectable
{
    public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
    public class SliderEvent : UnityEvent<float> { }

    private float _min, _max = 1f, _value;
    private RectTransform _fillRect, _handleRect;
    private Direction _direction;

    public SliderEvent onValueChanged { get; set; } = new();
    public RectTransform fillRect { get => _fillRect; set { _fillRect = value; UpdateVisuals(); } }
    public RectTransform handleRect { get => _handleRect; set { _handleRect = value; UpdateVisuals(); } }
    public Direction direction { get => _direction; set { _direction = value; UpdateVisuals(); } }
    public float minValue { get => _min; set { _min = value; Set(_value, true); UpdateVisuals(); } }
    public float maxValue { get => _max; set { _max = value; Set(_value, true); UpdateVisuals(); } }

    public float value
    {
        get => _value;
        set => Set(value, true);
    }

    public float normalizedValue
    {
        get => MathF.Abs(_max - _min) < 1e-6f ? 0f : Mathf.Clamp01((value - _min) / (_max - _min));
        set => this.value = _min + (_max - _min) * Mathf.Clamp01(value);
    }

    public void SetValueWithoutNotify(float input) => Set(input, false);

    internal int Axis => _direction is Direction.BottomToTop or Direction.TopToBottom ? 1 : 0;
    internal bool Reversed => _direction is Direction.RightToLeft or Direction.TopToBottom;

    private void Set(float input, bool notify)
    {
        var v = Mathf.Clamp(input, _min, _max);
        if (v == _value) return;
        _value = v;
        UpdateVisuals();
        if (notify) onValueChanged.Invoke(v);
    }

    // The fill spans from the start to the value along the slider's axis; the handle sits at the value.
    private void UpdateVisuals()
    {
        var t = Reversed ? 1f - normalizedValue : normalizedValue;
        // The fill is always resized through its anchors; Unity instead sets fillAmount when the
        // fill is a Filled Image, an image type this stub's Image does not have.
        if (_fillRect != null)
        {
            var min = Vector2.zero;
            var max = Vector2.one;
            if (Reversed) min = With(min, Axis, t);
            else max = With(max, Axis, t);
            _fillRect.anchorMin = min;
            _fillRect.anchorMax = max;
        }
        if (_handleRect != null)
        {
            _handleRect.anchorMin = With(Vector2.zero, Axis, t);
            _handleRect.anchorMax = With(Vector2.one, Axis, t);
        }
    }

    private static Vector2 With(Vector2 v, int axis, float value) => axis == 0 ? new(value, v.y) : new(v.x, value);
}

public static class DefaultControls
{
    /// <summary>
    /// Carries no sprites here, so the Images made below get none, while Unity assigns them from
    /// the Resources passed in.
    /// </summary>
    public struct Resources { }

    private static readonly Color TextColor = new(50f / 255f, 50f / 255f, 50f / 255f, 1f);

    public static GameObject CreateSlider(Resources resources)
    {
        var root = Element("Slider", null, new Vector2(160f, 20f));

        var background = Element("Background", root, Vector2.zero);
        background.anchorMin = new Vector2(0f, 0.25f);
        background.anchorMax = new Vector2(1f, 0.75f);
        background.gameObject.AddComponent<Image>();

        var fillArea = Element("Fill Area", root, new Vector2(-20f, 0f));
        fillArea.anchorMin = new Vector2(0f, 0.25f);
        fillArea.anchorMax = new Vector2(1f, 0.75f);
        fillArea.anchoredPosition = new Vector2(-5f, 0f);
        var fill = Element("Fill", fillArea, new Vector2(10f, 0f));
        fill.gameObject.AddComponent<Image>();

        var handleArea = Element("Handle Slide Area", root, new Vector2(-20f, 0f));
        handleArea.anchorMin = Vector2.zero;
        handleArea.anchorMax = Vector2.one;
        var handle = Element("Handle", handleArea, new Vector2(20f, 0f));
        handle.gameObject.AddComponent<Image>();

        var slider = root.gameObject.AddComponent<Slider>();
        slider.fillRect = fill;
        slider.handleRect = handle;
        slider.direction = Slider.Direction.LeftToRight;
        return root.gameObject;
    }

    public static GameObject CreateButton(Resources resources)
    {
        var root = Element("Button", null, new Vector2(160f, 30f));
        root.gameObject.AddComponent<Image>();
        root.gameObject.AddComponent<Button>();

        var label = Element("Text", root, Vector2.zero);
        label.anchorMin = Vector2.zero;
        label.anchorMax = Vector2.one;
        var text = label.gameObject.AddComponent<Text>();
        text.text = "Button";
        text.alignment = TextAnchor.MiddleCenter;
        text.color = TextColor;
        return root.gameObject;
    }

    private static RectTransform Element(string name, RectTransform parent, Vector2 size)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        var rect = go.AddComponent<RectTransform>();
        rect.sizeDelta = size;
        return rect;
    }
}
