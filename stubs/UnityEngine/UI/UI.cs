// Stand-in for the Unity engine's UI package (UnityEngine.UI): graphics, selectables, buttons,
// sliders and toggles keep what the game sets; nothing is drawn.
using System;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        [SerializeField] private float fill = 1f;

        public float fillAmount
        {
            get => fill;
            set => fill = Mathf.Clamp01(value);
        }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Slider : Selectable
    {
        [SerializeField] private float min, max = 1f, val;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float minValue
        {
            get => min;
            set { min = value; Set(val); }
        }

        public float maxValue
        {
            get => max;
            set { max = value; Set(val); }
        }

        public float value
        {
            get => val;
            set => Set(value);
        }

        // Keeps the value within minValue..maxValue; a changed value calls onValueChanged.
        private void Set(float v)
        {
            v = Mathf.Clamp(v, min, max);
            if (v == val) return;
            val = v;
            onValueChanged.Invoke(v);
        }
    }

    public class Toggle : Selectable
    {
        [SerializeField] private bool on = true;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing in this stub. Unity recalculates the layout of layoutRoot and its children
        /// at once, so sizes and positions set by layout groups stay as they were here.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
