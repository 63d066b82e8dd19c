// Port seam between the UI and the relay client.
using System;

namespace UnityAC
{
    internal interface IUnityActions
    {
        /// <summary>
        /// Of the actions aimed at a string target, this is the only one that returns a result.
        /// </summary>
        bool SendPrivate(string target, string text);
        void StartChatTell(string target);

        void SetFriend(string target, bool add);
        void SetSquelch(string target, bool add);
        void Report(string target, string reason);
        void LinkWeb();
        void UnlinkWeb();

        /// <summary>
        /// Chat windows are addressed by an int, unlike the string targets used by the other
        /// actions.
        /// </summary>
        void SetChatWindow(int target, bool on);
        bool IsChatWindowOn(int target);
        void SetEnabled(bool on);
        bool IsEnabled();
        void MarkRead(string identity);
    }

    /// <summary>
    /// Extends IDisposable, so whoever creates an implementation is expected to dispose it.
    /// </summary>
    internal interface IUnityUi : IDisposable
    {
        void Toggle();
        void ShowPlayer(string display);
        void OpenConversation(string display);
        void Refresh();
    }
}
