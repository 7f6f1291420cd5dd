// Stand-in for Unity's UI (not Unity's code): widgets keep their state and raise their events;
// nothing is laid out or drawn.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Null when the object's transform is a plain Transform, whereas Unity's Graphic requires
        /// a RectTransform, so there it is never null.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        // Interactable when it and every CanvasGroup above it allow it.
        public bool IsInteractable()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && !g.interactable)
                    return false;
            }
            return interactable;
        }
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public class ButtonClickedEvent : UnityEvent { }
    }

    public class Toggle : Selectable
    {
        bool on;
        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        public bool isOn
        {
            get => on;
            set
            {
                if (on == value)
                    return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => on = value;
        public class ToggleEvent : UnityEvent<bool> { }
    }

    public class Dropdown : Selectable
    {
        int selected;
        public List<OptionData> options { get; } = new List<OptionData>();
        public Text captionText { get; set; }
        public DropdownEvent onValueChanged { get; } = new DropdownEvent();

        public int value
        {
            get => selected;
            set
            {
                if (options.Count == 0)
                    return;
                // This stub clamps before the equality check, so setting 5 with three options and
                // index 2 selected changes nothing and raises no event; Unity compares the raw
                // value first, then clamps, refreshes and invokes onValueChanged(2).
                value = Mathf.Clamp(value, 0, options.Count - 1);
                if (selected == value)
                    return;
                selected = value;
                RefreshShownValue();
                onValueChanged.Invoke(value);
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            selected = 0;
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null)
                captionText.text = selected < options.Count ? options[selected].text : "";
        }

        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { MiddleCenter = 4 }
}
