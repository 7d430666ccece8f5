using System;

namespace COMMs.ATCScripts
{
    /// <summary>
    /// The name a script is listed under in the editor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ScriptDisplayNameAttribute : Attribute
    {
        public string DisplayName { get; }

        public ScriptDisplayNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }
    }
}
