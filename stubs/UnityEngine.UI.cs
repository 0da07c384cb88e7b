// Stand-in for Unity's UI components (UnityEngine.UI) and TextMesh Pro's text (TMPro): plain data,
// with nothing drawn. A button's onClick runs its listeners when the host clicks it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
        public Color color = Color.white;
        public Material material;
        public bool preserveAspect, fillCenter = true, raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor; }

    public sealed class Button : Behaviour
    {
        public sealed class ButtonClickedEvent
        {
            private readonly List<Action> listeners = new List<Action>();
            public void AddListener(Action call) => listeners.Add(call);
            public void Invoke() { foreach (Action call in listeners.ToArray()) call(); }
        }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public ColorBlock colors;
        public Image targetGraphic;
    }

    public sealed class Outline : Behaviour { public Color effectColor; public Vector2 effectDistance; }
    public sealed class LayoutElement : Behaviour { public float minWidth, preferredWidth, minHeight, preferredHeight, flexibleHeight; }
    public sealed class VerticalLayoutGroup : Behaviour
    {
        public RectOffset padding;
        public float spacing;
        public bool childForceExpandWidth, childForceExpandHeight, childControlWidth, childControlHeight;
    }
    /// <summary>
    /// A plain field here: Unity clamps a scrollbar's value to 0..1 and raises onValueChanged when
    /// it changes.
    /// </summary>
    public sealed class Scrollbar : Behaviour { public float value; }
}

namespace TMPro
{
    public class TMP_Text : Behaviour { public string text = ""; }
}
