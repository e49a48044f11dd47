// Stand-in for System.AddIn.Contract and the VSTA entry point attribute, which InfoPath hands to form code.
// Not the real assemblies: only what this project's form code uses.
using System;

namespace System.AddIn.Contract.Collections
{
    /// <summary>
    /// The arguments InfoPath passes to the form code's constructor; in this stand-in, the opened form itself.
    /// </summary>
    public interface IRemoteArgumentArrayContract
    {
    }
}

namespace Microsoft.VisualStudio.Tools.Applications.Contract
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EntryPointAttribute : Attribute
    {
        public EntryPointAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; private set; }
    }
}

namespace mshtml
{
    /// <summary>
    /// Stand-in for IE's window inside an HTML task pane: there is no browser, so it keeps every script
    /// it is given, in order, for the caller to read back.
    /// </summary>
    public class HTMLWindow2Class
    {
        private readonly System.Collections.Generic.List<string> _Scripts = new System.Collections.Generic.List<string>();

        public System.Collections.Generic.List<string> Scripts
        {
            get { return _Scripts; }
        }

        /// <summary>
        /// Runs nothing and returns null, whereas IE's execScript runs the script in the window.
        /// </summary>
        public object execScript(string code, string language)
        {
            _Scripts.Add(code);
            return null;
        }
    }
}
