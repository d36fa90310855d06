/*
 * Carries the content and result of one message box: message, title, button type and answer. Only
 * MessageReturn can be set after construction, so the answer can be stored once the box has been
 * shown.
 */
using PWID.Enumerations;
using PWBaseAddin.BaseClasses;

namespace PWBaseAddin.TopologyScan.Classes
{
    public class clsMsgBoxData : clsPWBaseClass
    {
        private string m_Message = "";
        private string m_Title = "";
        private QuaneVelEnumMessageReturn m_MessageReturn;
        private QuaneVelEnumMessageTypes m_Typ;

        public clsMsgBoxData(string message, QuaneVelEnumMessageReturn messagereturn, string title, QuaneVelEnumMessageTypes typ)
        {
            m_Message = message;
            m_MessageReturn = messagereturn;
            m_Title = title;
            m_Typ = typ;
        }

        public string Message
        {
            get
            {
                return m_Message;
            }
        }

        public QuaneVelEnumMessageReturn MessageReturn
        {
            get
            {
                return m_MessageReturn;
            }
            set
            {
                m_MessageReturn = value;
            }
        }

        public string Title
        {
            get
            {
                return m_Title;
            }
        }

        public QuaneVelEnumMessageTypes Typ
        {
            get
            {
                return m_Typ;
            }
        }

        /// <summary>
        /// Equality on title, button type and message only; the stored answer is ignored, and null
        /// compares as false.
        /// </summary>
        public bool Compare(clsMsgBoxData comp)
        {
            bool ret = false;

            if (comp != null)
            {
                ret = (m_Title == comp.Title && m_Typ == comp.Typ && m_Message == comp.Message);
            }

            return ret;
        }

    }
}
