/*
 * Declares a context menu strip type that adds no members to ContextMenuStrip.
 */
using System.Windows.Forms;

namespace ResSync
{
    internal class HandContextMenuStrip : ContextMenuStrip { }
}
