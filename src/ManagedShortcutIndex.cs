/*
 * JSON-serialized list of desktop shortcut file names that a shortcut refresh placed and may later
 * delete.
 */
using System.Collections.Generic;

namespace OBVAVAN.Installer
{
    internal sealed class ManagedShortcutIndex
    {
        public ManagedShortcutIndex()
        {
            ShortcutFiles = new List<string>();
        }

        public List<string> ShortcutFiles { get; set; }
    }
}
