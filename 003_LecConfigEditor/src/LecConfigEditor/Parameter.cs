/*
 * Holds one fixed-data parameter as strings, a changed flag and two integers; ToString returns the
 * name, so list controls show it.
 */
namespace LecConfigEditor
{
    //  This class represents each Parameter in the FixData
    public class Parameter
    {
        public string Pname;
        public string Pattrib;
        public int PattribCnt;
        public string Pvalue;
        public string Pdescr;
        public string Ptype;
        public string Pmin;
        public string Pmax;
        public string Pusage;
        public bool Pchanged;
        public int Ptarget;
        public int Pfile;

        public override string ToString()
        {
            return Pname;
        }
    }
}
