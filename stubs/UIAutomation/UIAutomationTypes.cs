// Stand-in for Windows UI Automation's UIAutomationTypes assembly (part of the Windows host,
// which Mono lacks): only the types and members that SyncHelper calls.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    /// <summary>
    /// The stub keeps only the programmatic name, while the Windows class also carries a numeric
    /// Id, which callers here cannot read.
    /// </summary>
    public class AutomationIdentifier
    {
        internal AutomationIdentifier(string name) { ProgrammaticName = name; }
        public string ProgrammaticName { get; private set; }
    }

    public class AutomationPattern : AutomationIdentifier
    {
        public AutomationPattern(string name) : base(name) { }
    }

    public class ControlType : AutomationIdentifier
    {
        ControlType(string name) : base("ControlType." + name) { }
        public static readonly ControlType Button = new ControlType("Button");
        public static readonly ControlType CheckBox = new ControlType("CheckBox");
        public static readonly ControlType ComboBox = new ControlType("ComboBox");
        public static readonly ControlType Custom = new ControlType("Custom");
        public static readonly ControlType ListItem = new ControlType("ListItem");
        public static readonly ControlType RadioButton = new ControlType("RadioButton");
        public static readonly ControlType Text = new ControlType("Text");
    }

    public enum TreeScope { Descendants = 4 }

    public enum ToggleState { On = 1 }
}
