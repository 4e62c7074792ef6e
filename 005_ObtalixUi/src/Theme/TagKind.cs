/*
 * Lists five tag kinds, from information to problem, with no behaviour attached.
 */
using System.Windows;
using System.Windows.Controls;

namespace Obtalix.Ui.Theme
{
    public enum TagKind { Info, Note, Done, Plain, Problem }
}
