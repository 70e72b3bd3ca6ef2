// Stand-in for the TextMeshPro package (TMPro): text components and the input field keep what the
// game sets; nothing is drawn.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public Vector4 margin;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    // Selecting the field focuses it for typing; DeactivateInputField ends that.
    public class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        public string text = "";

        [field: System.NonSerialized] public bool isFocused { get; private set; }

        public void OnSelect(BaseEventData eventData) => isFocused = true;

        public void OnDeselect(BaseEventData eventData) => isFocused = false;

        public void DeactivateInputField(bool clearSelection = false)
        {
            isFocused = false;
        }
    }
}
