// Stand-in for the Gunfig menu library (Gunfig.dll), written from the add-on's calls: one options
// page per mod, holding its buttons. Press is the host's side: a player pressing a button.
using System;
using System.Collections.Generic;

namespace Gunfiguration
{
    public sealed class Gunfig
    {
        private static readonly Dictionary<string, Gunfig> pages = new Dictionary<string, Gunfig>();
        private readonly Dictionary<string, Action<string, string>> buttons = new Dictionary<string, Action<string, string>>();

        public static Gunfig Get(string modName)
        {
            Gunfig page;
            if (!pages.TryGetValue(modName, out page)) pages[modName] = page = new Gunfig();
            return page;
        }

        public void AddButton(string key, string label, Action<string, string> callback) { buttons[key] = callback; }

        /// <summary>Runs the callback of the button kept under that key.</summary>
        public void Press(string key) { buttons[key](key, null); }
    }
}
