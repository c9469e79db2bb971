/*
 * Message box contract: Show takes optional buttons, choices, edit fields and a MsgBoxResult
 * callback, and returns an object that Close and SetMsg later accept as their item.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace DoDaWord.Common.Model
{
    public interface IMsgBoxMgr
    {
        object Show(
            string title,
            string msg,
            IEnumerable<string> btnBottomTexts = null,
            IEnumerable<string> choiceTexts = null,
            IEnumerable<EditText> editText = null,
            Action<MsgBoxResult> btnClicked = null);

        void Close(object item);

        void SetMsg(object item, string str);

        void ViewGoBack();

        void RefreshCurrentView();
    }
}
