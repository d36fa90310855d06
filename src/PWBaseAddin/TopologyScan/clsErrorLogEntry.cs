/*
 * One error log record: a class, a text and the time it was created. All values are fixed once
 * constructed and only read through getters.
 */
using System;

using System.Windows.Forms;

using PWBaseAddin.BaseClasses;
using PWID.Enumerations;
using PWID.Interfaces;

using PWUtil5;

namespace PWBaseAddin.TopologyScan
{
    public class clsErrorLogEntry : clsPWBaseClass
    {
        private enumErrorLogClass m_ErrorLogClass;
        private string m_ErrorText = "";
        /// <summary>
        /// DateTime.Now gives local time, taken when the entry is constructed.
        /// </summary>
        private DateTime m_TimeStamp = DateTime.Now;

        /////////////////////
        // Construction    //
        /////////////////////
        public clsErrorLogEntry(enumErrorLogClass errorlogclass, string errortext)
        {
            m_ErrorLogClass = errorlogclass;
            m_ErrorText = errortext;
        }

        //////////////////////////
        // Dispose              //
        //////////////////////////
        protected override bool Dispose(bool disposing)
        {
            // No resources of its own; disposal is left entirely to the base class.
            return base.Dispose(disposing);
        }

        //////////////////////////
        // Properties           //
        //////////////////////////

        // ErrorLogClass //
        public enumErrorLogClass ErrorLogClass
        {
            get
            {
                return m_ErrorLogClass;
            }
        }

        // ErrorText //
        public string ErrorText
        {
            get
            {
                return m_ErrorText;
            }
        }

        // TimeStamp //
        public DateTime TimeStamp
        {
            get
            {
                return m_TimeStamp;
            }
        }
    }
}
