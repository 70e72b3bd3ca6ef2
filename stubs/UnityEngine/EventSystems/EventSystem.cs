// Stand-in for the Unity engine's event system (UnityEngine.EventSystems): the current selection and
// the select/deselect messages it sends to ISelectHandler/IDeselectHandler scripts and EventTriggers.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    /// <summary>
    /// Unity's BaseEventData is built from an EventSystem and gives access to its input module,
    /// while this stub's carries only the selected object.
    /// </summary>
    public class BaseEventData
    {
        public GameObject selectedObject { get; set; }
    }

    public interface ISelectHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    /// <summary>
    /// Only the two selection entries exist here, with Unity's numbers, whereas Unity's enum also
    /// lists pointer, drag, scroll, submit and other event types.
    /// </summary>
    public enum EventTriggerType
    {
        Select = 9,
        Deselect = 10
    }

    public class EventTrigger : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        public void OnSelect(BaseEventData eventData) => Run(EventTriggerType.Select, eventData);
        public void OnDeselect(BaseEventData eventData) => Run(EventTriggerType.Deselect, eventData);

        private void Run(EventTriggerType id, BaseEventData data)
        {
            foreach (var e in triggers.ToArray())
                if (e.eventID == id) e.callback.Invoke(data);
        }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject firstSelectedGameObject;
        [NonSerialized] private GameObject selected;
        [NonSerialized] private bool selecting;

        public GameObject currentSelectedGameObject => selected;

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this) current = null;
        }

        private void Start()
        {
            if (selected == null && firstSelectedGameObject != null) SetSelectedGameObject(firstSelectedGameObject);
        }

        // Sends deselect to the old selection, then select to the new one (active, enabled scripts only).
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            if (selected == this.selected) return;
            selecting = true;
            try
            {
                GameObject old = this.selected;
                if (old != null)
                    Send<IDeselectHandler>(old, h => h.OnDeselect(new BaseEventData { selectedObject = old }));
                this.selected = selected;
                if (selected != null)
                    Send<ISelectHandler>(selected, h => h.OnSelect(new BaseEventData { selectedObject = selected }));
            }
            finally
            {
                selecting = false;
            }
        }

        private static void Send<T>(GameObject target, Action<T> call) where T : class
        {
            foreach (var b in target.GetComponents<MonoBehaviour>())
                if (b is T h && b != null && b.enabled && b.gameObject.activeInHierarchy) call(h);
        }
    }
}

namespace UnityEngine
{
    internal static class UiReset
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            EngineHost.Resetting += () => EventSystems.EventSystem.current = null;
        }
    }
}
