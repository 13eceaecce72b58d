// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): a tree of named elements, text fields and labels.
// Unity cannot run here; this plain replacement lets the project's code run in the Player.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class UIDocument : MonoBehaviour
    {
        public VisualElement rootVisualElement { get; } = new VisualElement();
    }

    public enum TrickleDown
    {
        NoTrickleDown,
        TrickleDown,
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public class EventBase
    {
        public bool isPropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }

        public void StopPropagation()
        {
            isPropagationStopped = true;
        }

        public void PreventDefault()
        {
            isDefaultPrevented = true;
        }
    }

    public class KeyDownEvent : EventBase
    {
        public KeyCode keyCode;
    }

    public class VisualElement
    {
        public string name = "";

        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<Action<EventBase>> callbacks = new List<Action<EventBase>>();

        public IEnumerable<VisualElement> Children()
        {
            return children;
        }

        public void Add(VisualElement child)
        {
            children.Add(child);
        }

        // The first descendant of that type and name
        public T Q<T>(string name) where T : VisualElement
        {
            foreach (VisualElement child in children)
            {
                if (child is T found && child.name == name)
                {
                    return found;
                }
                T below = child.Q<T>(name);
                if (below != null)
                {
                    return below;
                }
            }
            return null;
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            // useTrickleDown is ignored; Unity uses it to run the callback in the trickle-down
            // phase.
            callbacks.Add(evt =>
            {
                if (evt is TEventType typed)
                {
                    callback(typed);
                }
            });
        }

        /// <summary>
        /// Runs only this element's own callbacks, at once, whatever StopPropagation says, whereas
        /// Unity routes the event down the tree and back up.
        /// </summary>
        public void SendEvent(EventBase evt)
        {
            foreach (Action<EventBase> callback in callbacks.ToArray())
            {
                callback(evt);
            }
        }
    }

    public class TextField : VisualElement
    {
        public string text = "";

        public string value
        {
            get { return text; }
            set { text = value; }
        }

        public bool isReadOnly;
    }

    public class Label : VisualElement
    {
        public string text = "";
    }
}
