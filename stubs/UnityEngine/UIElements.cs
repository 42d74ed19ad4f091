// Stand-in for Unity's UIElements (UI Toolkit); not the Unity engine. Nothing is drawn: elements
// form a tree with plain style fields, a document root is as large as the screen less its
// padding, and lists make and bind one row per item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public class EventBase
    {
    }

    public class GeometryChangedEvent : EventBase
    {
    }

    public class ChangeEvent<T> : EventBase
    {
        public ChangeEvent(T newValue)
        {
            this.newValue = newValue;
        }

        public T newValue { get; }
    }

    public enum SelectionType { None }
    public enum AlternatingRowBackground { None }
    public enum CollectionVirtualizationMethod { FixedHeight }
    public enum FlexDirection { Column, Row }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible }
    public enum WhiteSpace { Normal, NoWrap }
    public enum Overflow { Visible, Hidden }
    public enum TextOverflow { Clip, Ellipsis }
    public enum Position { Relative, Absolute }
    public enum PanelScaleMode { ConstantPixelSize, ScaleWithScreenSize }

    public struct StyleColor
    {
        public Color value;

        public StyleColor(Color v)
        {
            value = v;
        }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    /// <summary>Unity's inline style, with plain values.</summary>
    public class InlineStyle
    {
        public float width, height, left, right, top, bottom, fontSize, flexGrow;
        public float marginRight, marginBottom, paddingLeft, paddingRight, paddingTop, paddingBottom;
        public StyleColor color, backgroundColor;
        public DisplayStyle display;
        public Visibility visibility;
        public FlexDirection flexDirection;
        public WhiteSpace whiteSpace;
        public Overflow overflow;
        public TextOverflow textOverflow;
        public TextAnchor unityTextAlign;
        public Position position;
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem StartingIn(long delayMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal Action Action;
        internal float Due;

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            Due = Host.Time + delayMs / 1000f;
            return this;
        }
    }

    public class VisualElement : IVisualElementScheduler
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly HashSet<string> _classes = new HashSet<string>();
        private readonly Dictionary<Type, Delegate> _callbacks = new Dictionary<Type, Delegate>();
        internal bool IsDocumentRoot;
        private Rect? _sentRect;

        public string name;
        public bool focusable;
        public object userData;
        public readonly InlineStyle style = new InlineStyle();

        public VisualElement parent { get; private set; }
        public IVisualElementScheduler schedule => this;

        /// <summary>Only a document root has a size: the screen less its padding.</summary>
        public Rect contentRect => IsDocumentRoot
            ? new Rect(0, 0, Mathf.Max(0f, Screen.width - style.paddingLeft - style.paddingRight), Mathf.Max(0f, Screen.height - style.paddingTop - style.paddingBottom))
            : default;

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            _children.Add(child);
        }

        public void RemoveFromHierarchy()
        {
            parent?._children.Remove(this);
            parent = null;
        }

        public IEnumerable<VisualElement> Children() => _children;

        public void AddToClassList(string className) => _classes.Add(className);

        public bool ClassListContains(string className) => _classes.Contains(className);

        public T Q<T>(string name = null) where T : VisualElement
        {
            return Query<T>(name).FirstOrDefault();
        }

        /// <summary>Descendants of type T, in tree order, with that name and class when given.</summary>
        public List<T> Query<T>(string name = null, string className = null) where T : VisualElement
        {
            // Only descendants are matched here, while Unity's query can also match the element it
            // starts from.
            var found = new List<T>();
            foreach (var child in _children)
            {
                if (child is T match && (name == null || child.name == name) && (className == null || child.ClassListContains(className)))
                {
                    found.Add(match);
                }
                found.AddRange(child.Query<T>(name, className));
            }
            return found;
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            // Registering the same callback twice makes it run twice here, while Unity ignores the
            // repeat.
            _callbacks.TryGetValue(typeof(TEventType), out var existing);
            _callbacks[typeof(TEventType)] = Delegate.Combine(existing, callback);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            if (_callbacks.TryGetValue(typeof(TEventType), out var existing))
            {
                _callbacks[typeof(TEventType)] = Delegate.Remove(existing, callback);
            }
        }

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent)
        {
            var item = new ScheduledItem { Action = timerUpdateEvent };
            Host.Schedule(item);
            return item;
        }

        internal void Send<TEventType>(TEventType evt) where TEventType : EventBase
        {
            // Only this element's callbacks run here, so a ChangeEvent does not bubble to parents
            // as it does in Unity.
            if (_callbacks.TryGetValue(typeof(TEventType), out var callback))
            {
                ((EventCallback<TEventType>)callback)?.Invoke(evt);
            }
        }

        /// <summary>Sent when the size is first known and each time it changes.</summary>
        internal void SendGeometryIfChanged()
        {
            // Host calls this only on document roots, so other elements never get
            // GeometryChangedEvent, while Unity sends it to any element whose layout changes.
            if (_sentRect == contentRect) return;
            _sentRect = contentRect;
            Send(new GeometryChangedEvent());
        }

        internal void ClearChildren()
        {
            foreach (var child in _children.ToList())
            {
                child.RemoveFromHierarchy();
            }
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class Label : TextElement
    {
        public Label()
        {
        }

        public Label(string text)
        {
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        /// <summary>Not Unity API: a click from the host.</summary>
        public void Click()
        {
            clicked?.Invoke();
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    public class ScrollView : VisualElement
    {
    }

    public class DropdownField : VisualElement
    {
        private string _value;

        /// <summary>Setting the choices sends nothing.</summary>
        public List<string> choices { get; set; } = new List<string>();

        public int index
        {
            get => choices?.IndexOf(_value) ?? -1;
            set => this.value = choices != null && value >= 0 && value < choices.Count ? choices[value] : null;
        }

        /// <summary>A change of value sends ChangeEvent&lt;string&gt;.</summary>
        public string value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                Send(new ChangeEvent<string>(value));
            }
        }

        public void RegisterValueChangedCallback(EventCallback<ChangeEvent<string>> callback)
        {
            RegisterCallback(callback);
        }
    }

    /// <summary>No virtualization: Rebuild unbinds the old rows, then makes and binds one row per item.</summary>
    public class ListView : VisualElement
    {
        private readonly List<VisualElement> _rows = new List<VisualElement>();
        private IList _itemsSource;

        public Func<VisualElement> makeItem;
        public Action<VisualElement, int> bindItem;
        public Action<VisualElement, int> unbindItem;
        public SelectionType selectionType;
        public AlternatingRowBackground showAlternatingRowBackgrounds;
        public CollectionVirtualizationMethod virtualizationMethod;
        public float fixedItemHeight;

        /// <summary>Setting it to null unbinds the rows.</summary>
        public IList itemsSource
        {
            get => _itemsSource;
            set
            {
                if (value == null) UnbindRows();
                _itemsSource = value;
            }
        }

        public void Rebuild()
        {
            UnbindRows();
            if (_itemsSource == null || makeItem == null) return;
            for (int i = 0; i < _itemsSource.Count; i++)
            {
                var row = makeItem();
                Add(row);
                _rows.Add(row);
                bindItem?.Invoke(row, i);
            }
        }

        private void UnbindRows()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                unbindItem?.Invoke(_rows[i], i);
                _rows[i].RemoveFromHierarchy();
            }
            _rows.Clear();
        }
    }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode;
        public Vector2Int referenceResolution;
        public float match;
    }

    /// <summary>A UXML view: element names map to the classes of this namespace.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        private XElement _uxml;

        internal static VisualTreeAsset Parse(string uxml)
        {
            return new VisualTreeAsset { _uxml = XDocument.Parse(uxml).Root };
        }

        internal void CloneTree(VisualElement target)
        {
            foreach (var element in _uxml.Elements())
            {
                target.Add(Build(element));
            }
        }

        private static VisualElement Build(XElement element)
        {
            var type = typeof(VisualElement).Assembly.GetType(typeof(VisualElement).Namespace + "." + element.Name.LocalName) ?? typeof(VisualElement);
            var built = (VisualElement)Activator.CreateInstance(type);
            // Only the name and text attributes are read, so a class attribute adds no classes
            // here, unlike Unity.
            built.name = (string)element.Attribute("name");
            if (built is TextElement text) text.text = (string)element.Attribute("text");
            foreach (var child in element.Elements())
            {
                built.Add(Build(child));
            }
            return built;
        }
    }

    public class UIDocument : MonoBehaviour
    {
        private VisualTreeAsset _visualTreeAsset;
        private VisualElement _root;

        public PanelSettings panelSettings;

        public VisualElement rootVisualElement => _root ??= new VisualElement { IsDocumentRoot = true };

        /// <summary>Assigning a view rebuilds the root's children from it.</summary>
        public VisualTreeAsset visualTreeAsset
        {
            get => _visualTreeAsset;
            set
            {
                _visualTreeAsset = value;
                rootVisualElement.ClearChildren();
                value?.CloneTree(rootVisualElement);
            }
        }
    }
}
