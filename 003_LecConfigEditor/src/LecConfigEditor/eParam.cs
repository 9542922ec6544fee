/*
 * Names the parameter columns, numbered from Pname 0 through Pmax 6.
 */
using System.Windows.Forms;
using LecConfigEditor;

namespace LecConfigEditor
{
public enum eParam { Pname=0, Pvalue, Pusage, Pdescr, Ptype, Pmin, Pmax } ;
}
