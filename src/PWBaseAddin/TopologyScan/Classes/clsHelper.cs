/*
 * Static helpers that turn a language id into text through the add-in and show it in a message box
 * titled QuaneVel. GetString asks the add-in for the text when it implements
 * IAddinTopologyExtension. The ShowMessage overloads fill in values, format the text and return
 * the user's answer.
 */
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Interfaces;
using PWID.Classes;
using PWID.Enumerations;
using PWID.Interfaces;
using PWUtil.Language.Classes;
using PWUtil5;

namespace PWBaseAddin.TopologyScan.Classes
{
    class clsHelper
    {
        public clsHelper()
        {
        }


        public static string GetString(clsPWBaseAddin addin, enumLanguageId langid)
        {
            IAddinTopologyExtension myAddin = addin as IAddinTopologyExtension;
            if (myAddin != null)
            {
                return myAddin.GetString(langid);
            }

            // Without the topology extension interface the enum name itself is the text, so a
            // message still shows something readable.
            return langid.ToString();
        }

        /// <summary>
        /// The text is filled with the given values and then formatted before display. The title is
        /// always QuaneVel.
        /// </summary>
        public static PWID.Enumerations.QuaneVelEnumMessageReturn ShowMessage(clsPWBaseAddin addin, enumLanguageId langid, QuaneVelEnumMessageTypes buttons, params string[] filllist)
        {
            string title = "QuaneVel", text;

            text = clsHelper.GetString(addin, langid);

            text = Language.FillString(text, filllist);
            text = clsStringUtil.FormatString(text);

            return AsyncActionHelper.ShowMessageBox(addin.UIKernel, null, text, title, buttons);
        }

        public static PWID.Enumerations.QuaneVelEnumMessageReturn ShowMessage(clsPWBaseAddin addin, enumLanguageId langid1, enumLanguageId langid2, QuaneVelEnumMessageTypes buttons, params string[] filllist)
        {
            string title = "QuaneVel", text;

            // The two texts are joined with one space before filling, so the fill values apply
            // across the combined text.
            text = clsHelper.GetString(addin, langid1) + " " + clsHelper.GetString(addin, langid2);

            text = Language.FillString(text, filllist);
            text = clsStringUtil.FormatString(text);

            return AsyncActionHelper.ShowMessageBox(addin.UIKernel, null, text, title, buttons);
        }


    }
}
