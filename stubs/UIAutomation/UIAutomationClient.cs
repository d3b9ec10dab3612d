// Stand-in for Windows UI Automation's UIAutomationClient assembly (part of the Windows host,
// which Mono lacks): only the types and members that SyncHelper calls. The stand-in Premiere
// shows its controls as plain child windows and offers no UI Automation tree, so an element
// from FromHandle finds no descendants and no pattern.
using System.Collections;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        readonly IntPtr handle;
        AutomationElement(IntPtr handle) { this.handle = handle; }

        public static AutomationElement FromHandle(IntPtr hwnd) { return new AutomationElement(hwnd); }

        /// <summary>
        /// Always empty here; the real FindAll walks the element's UI Automation subtree and
        /// returns every element that matches the condition.
        /// </summary>
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            return new AutomationElementCollection();
        }

        /// <summary>
        /// Always false here, while the real method hands back the pattern whenever the element
        /// supports it.
        /// </summary>
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            return false;
        }

        public AutomationElementInformation Current
        {
            // Fixed values here; the real Current reports the element's live control type, name,
            // enabled state and bounds.
            get { return new AutomationElementInformation { ControlType = ControlType.Custom, Name = "" }; }
        }

        public static bool operator ==(AutomationElement left, AutomationElement right)
        {
            return ReferenceEquals(left, right)
                || (!ReferenceEquals(left, null) && !ReferenceEquals(right, null) && left.handle == right.handle);
        }

        public static bool operator !=(AutomationElement left, AutomationElement right) { return !(left == right); }

        public struct AutomationElementInformation
        {
            public ControlType ControlType { get; internal set; }
            public string Name { get; internal set; }
            public bool IsEnabled { get; internal set; }
            public Rect BoundingRectangle { get; internal set; }
        }
    }

    public class AutomationElementCollection : IEnumerable
    {
        public IEnumerator GetEnumerator() { return new AutomationElement[0].GetEnumerator(); }
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();
    }

    // No element offers a pattern, so none of these is ever made.
    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("ValuePatternIdentifiers.Pattern");
        public ValuePatternInformation Current { get { return new ValuePatternInformation(); } }
        public struct ValuePatternInformation { public string Value { get { return ""; } } }
    }

    public class TogglePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("TogglePatternIdentifiers.Pattern");
        public TogglePatternInformation Current { get { return new TogglePatternInformation(); } }
        public void Toggle() { }
        public struct TogglePatternInformation { public ToggleState ToggleState { get { return 0; } } }
    }

    public class SelectionItemPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("SelectionItemPatternIdentifiers.Pattern");
        public SelectionItemPatternInformation Current { get { return new SelectionItemPatternInformation(); } }
        public void Select() { }
        public struct SelectionItemPatternInformation { public bool IsSelected { get { return false; } } }
    }

    public class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("InvokePatternIdentifiers.Pattern");
        public void Invoke() { }
    }

    public class ExpandCollapsePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("ExpandCollapsePatternIdentifiers.Pattern");
        public void Expand() { }
        public void Collapse() { }
    }
}
