/*
 * Carries out the game's message-box and navigation requests on the app's pages. Every UI change
 * is queued to the main thread, so callers on any thread return at once. Show returns a
 * MessageBoxFacade straight away, while the box itself is built and added later on the main
 * thread. That facade is the handle Close and SetMsg take afterwards.
 */
using System;
using System.Collections.Generic;
using DoDaWord.Common.Model;
using Xamarin.Forms;

namespace DoDaWord
{
    public class MsgBoxMgr : IMsgBoxMgr
    {
        private App _app;

        public MsgBoxMgr(App app)
        {
            _app = app;
        }

        public object Show(
            string title,
            string msg,
            IEnumerable<string> btnBottomTexts = null,
            IEnumerable<string> choiceTexts = null,
            IEnumerable<EditText> editText = null,
            Action<MsgBoxResult> btnClicked = null)
        {
            var msgBoxFacade = new MessageBoxFacade();
            Device.BeginInvokeOnMainThread(async () =>
            {
                msgBoxFacade.MessageBox = new MessageBox(msgBoxFacade, title, msg, btnBottomTexts, choiceTexts, editText, btnClicked);
                await _app.MyMainPage.AddMsgBox(msgBoxFacade.MessageBox);
            });
            // Returned before the queued action runs, so its MessageBox can still be null; SetMsg
            // checks for that and then changes nothing.
            return msgBoxFacade;
        }

        public void Close(object item)
        {
            if (item != null)
            {
                // A null item does nothing. Any object that is not a MessageBoxFacade makes the
                // cast throw on the main thread.
                Device.BeginInvokeOnMainThread(() => _app.MyMainPage.RemoveMsgBox((MessageBoxFacade)item));
            }
        }

        public void SetMsg(object item, string str)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var lblMsg = ((MessageBoxFacade)item).MessageBox?.LblMsg;
                if (lblMsg != null)
                {
                    lblMsg.Text = str;
                }
            });
        }

        public void ViewGoBack()
        {
            Device.BeginInvokeOnMainThread(() => _app.NavigationPage.PopAsync());
        }

        public void RefreshCurrentView()
        {
            Device.BeginInvokeOnMainThread(() => _app.DoDaWordPage?.RefreshViewContent());
        }
    }
}
