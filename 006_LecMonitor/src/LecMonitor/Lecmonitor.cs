/*
 * Two small value types whose ToString gives display text: a parameter shows only its name, and a
 * member shows its first and last names joined by a space.
 */
using System.Windows.Forms;
using System.ServiceModel;
using System.ServiceProcess;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Collections;
using CalriNo.LECBroadcast;
using System.Data.OleDb;

namespace LecMonitor 
{
    public struct Parameter
    {
        public string Pname;
        public string Pvalue;

        public override string ToString()
        {
            return this.Pname;
        }
    }

   
    public struct Member
    {
        public string Fname;
        public string Lname;
        /// <summary>
        /// This is a reference field, so copies of a Member share one list, and it stays null until
        /// it is assigned.
        /// </summary>
        public System.Collections.ArrayList Methods;
        public override string ToString()
        {
            return this.Fname + " " + this.Lname;

        }
    }
  }
